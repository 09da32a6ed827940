/*
 * Checks for required product updates and installs them in two processes that share one exclusive
 * lock file. The check, run from the installed update service, verifies the signed manifest
 * against a stored high-water mark. It then downloads and verifies packages for installed roles
 * whose version is older, copies its own executable into a new run directory, journals a job and
 * launches that copy as a worker. The worker takes the same lock, re-verifies everything at
 * several stages, warns UI sessions, waits 60 seconds, then stops the products and runs msiexec
 * silently for each package. The job record is saved both in the run directory and at the current
 * pointer, and it carries the worker and installer identities, so a later check or worker can
 * resume, retry after 15 minutes or abandon the run.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace VelteTix.Updates;

internal static class UpdateCoordinator
{
    /// <summary>
    /// Resolved from the system directory, so msiexec is never looked up on the search path;
    /// SameRunningProcess also compares against this path to recognise a journaled installer.
    /// </summary>
    internal static string InstallerPath => Path.Combine(Environment.SystemDirectory, "msiexec.exe");
    internal static ProcessStartInfo InstallerStart(string package, string log, string installDirectory)
    {
        // Each argument is added through ArgumentList, so the runtime quotes paths with spaces.
        // Every path is made absolute against the current directory. /qn shows no installer UI,
        // /norestart with REBOOT=ReallySuppress stops the installer rebooting the PC, and /L*V
        // writes a verbose log.
        ProcessStartInfo result = new(InstallerPath) { UseShellExecute = false, CreateNoWindow = true };
        foreach (string argument in new[] { "/i", Path.GetFullPath(package), "/qn", "/norestart", "REBOOT=ReallySuppress", "MSIRESTARTMANAGERCONTROL=Disable", "INSTALLDIR=" + Path.GetFullPath(installDirectory), "/L*V", Path.GetFullPath(log) })
            result.ArgumentList.Add(argument);
        return result;
    }

    /// <summary>Without a worker record this creates a protected job; an active worker is never duplicated.</summary>
    internal static async Task CheckOnceAsync(string callerRole, CancellationToken ct)
    {
        // Storage must exist before TryLock, because the lock file lives in the private directory.
        UpdateStorage.Ensure();
        using FileStream? gate = TryLock();
        // A null lock means another check or a running worker holds coordinator.lock, so this
        // check quietly does nothing.
        if (gate is null) return;
        List<InstalledProduct> products = UpdateWindows.Installed();
        // SingleOrDefault also throws if two installed products report the same role.
        InstalledProduct caller = products.SingleOrDefault(p => p.Role == callerRole)
            ?? throw new IOException("The updater's product is no longer installed.");
        // The check refuses to run from any path except the updater recorded for the caller's
        // product, compared case-insensitively.
        if (!string.Equals(Environment.ProcessPath, caller.Updater, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Update checks must run from the installed update service.");
        // An existing job always takes priority, and no new manifest is fetched while one is
        // present.
        UpdateJob? job = UpdateStorage.Read<UpdateJob>(UpdateStorage.Current);
        if (job is not null)
        {
            ValidateJob(job);
            string workerPath = Path.Combine(UpdateStorage.RunDirectory(job.Id), "VelteTix Updater.exe");
            // The worker counts as alive only if its pid, start time and staged path all match, so
            // a reused pid is not mistaken for it.
            if (UpdateWindows.SameRunningProcess(job.WorkerPid, job.WorkerStartedUtc, workerPath)) return;
            // A failed attempt sets NextAttemptUtc 15 minutes ahead; until then the check waits.
            if (job.NextAttemptUtc is { } retry && retry > DateTimeOffset.UtcNow) return;
            // A job older than one day is dropped without relaunch only if products were never
            // stopped and no journaled installer is running. A 30-hour-old job with Interrupted
            // set is still relaunched, so the stopped programs get restarted.
            if (job.CreatedUtc < DateTimeOffset.UtcNow.AddDays(-1) && !job.Interrupted &&
                !UpdateWindows.SameRunningProcess(job.InstallerPid, job.InstallerStartedUtc, InstallerPath))
            {
                UpdateStorage.CompleteRun(job.Id);
                return;
            }
            StartWorker(job);
            return;
        }

        using UpdateTransport transport = new();
        byte[] envelope = await transport.GetManifestAsync(ct);
        // On first use there is no stored mark, so verification starts from sequence 0 with no
        // payload hash.
        UpdateHighWater highWater = UpdateStorage.Read<UpdateHighWater>(Path.Combine(UpdateStorage.Private, "high-water.json")) ?? new UpdateHighWater(0, null);
        UpdateManifest manifest = VerifyPolicy(envelope, DateTimeOffset.UtcNow, highWater, null, VerificationStage.Check);
        // The high-water mark is saved as soon as the manifest verifies, even when no package
        // turns out to be needed.
        UpdateStorage.Write(Path.Combine(UpdateStorage.Private, "high-water.json"), new UpdateHighWater(manifest.Sequence, UpdatePolicy.PayloadSha256(envelope)));
        // Only manifest packages for installed roles with a strictly lower version are chosen. For
        // example, installed 0.3.1 against manifest 0.3.2 is a target, while an equal version is
        // skipped. Version.Parse throws on a malformed string.
        UpdatePackage[] targets = manifest.Packages.Where(package => products.Any(p => p.Role == package.Role && Version.Parse(p.Version) < Version.Parse(package.Version))).ToArray();
        if (targets.Length == 0) return;
        string id = Guid.NewGuid().ToString("N");
        string run = UpdateStorage.CreateRun(id);
        // The raw envelope bytes are stored so that the worker re-verifies exactly what this check
        // verified.
        await File.WriteAllBytesAsync(Path.Combine(run, "manifest.json"), envelope, ct);
        foreach (UpdatePackage package in targets)
        {
            string destination = Path.Combine(run, FileName(package));
            await transport.DownloadAsync(package, destination, ct);
            // Each package is verified right after its download, before the next one starts.
            VerifyPackage(destination, package, id, VerificationStage.Download);
        }
        string source = Environment.ProcessPath!;
        string worker = Path.Combine(run, "VelteTix Updater.exe");
        // overwrite is false, so the copy throws if a worker file already exists in the new run
        // directory.
        File.Copy(source, worker, false);
        // This hash becomes the job's WorkerSha256. StartWorker and RunWorkerAsync both compare
        // the staged copy against it.
        string sourceHash = Hash(source);
        if (Hash(worker) != sourceHash) throw new IOException("The update worker copy did not verify.");
        UpdateJob created = new(1, id, DateTimeOffset.UtcNow, targets.Select(t => t.Role).ToArray(), sourceHash);
        // The job is saved before the worker starts, because the worker reads it from
        // UpdateStorage.Current and rejects any id that does not match.
        SaveJob(created);
        StartWorker(created);
    }

    private static void StartWorker(UpdateJob job)
    {
        string directory = UpdateStorage.RunDirectory(job.Id);
        // Before every launch the directory is checked and the staged executable is hashed again.
        // This covers relaunches of an older job as well as fresh ones.
        UpdateStorage.ValidateDirectory(directory, false);
        string worker = Path.Combine(directory, "VelteTix Updater.exe");
        if (Hash(worker) != job.WorkerSha256) throw new IOException("The cached worker changed.");
        ProcessStartInfo start = new(worker)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory,
        };
        start.ArgumentList.Add("--worker");
        start.ArgumentList.Add(job.Id);
        using Process process = Process.Start(start) ?? throw new IOException("The update worker did not start.");
        // The pid and UTC start time let a later check tell whether this exact worker is still
        // running. Disposing the Process object releases only the handle, not the child process.
        job = job with { WorkerPid = process.Id, WorkerStartedUtc = process.StartTime.ToUniversalTime(), NextAttemptUtc = null };
        SaveJob(job);
    }

    internal static async Task RunWorkerAsync(string id)
    {
        UpdateStorage.Ensure();
        FileStream? workerLock = null;
        // The launching check still holds the lock until CheckOnceAsync returns, so the worker
        // polls once a second for up to 120 attempts, about two minutes.
        for (int attempt = 0; attempt < 120 && workerLock is null; attempt++)
        {
            workerLock = TryLock();
            if (workerLock is null) await Task.Delay(1000);
        }
        if (workerLock is null) throw new IOException("Another product update is still in progress.");
        using FileStream _ = workerLock;
        UpdateJob job = UpdateStorage.Read<UpdateJob>(UpdateStorage.Current) ?? throw new IOException("The protected update job is missing.");
        ValidateJob(job);
        if (job.Id != id) throw new IOException("This update worker is no longer current.");
        string directory = UpdateStorage.RunDirectory(id);
        string staged = Path.Combine(directory, "VelteTix Updater.exe");
        if (!string.Equals(Environment.ProcessPath, staged, StringComparison.OrdinalIgnoreCase) ||
            Hash(staged) != job.WorkerSha256)
            throw new UnauthorizedAccessException("The update worker is outside its verified staging directory.");
        // UI sessions recorded by an earlier attempt are carried over, so a resumed worker still
        // restarts the programs it closed before.
        HashSet<(string Role, int Session)> previous = new((job.PreviousUi ?? []).Select(p => (p.Role, p.Session)));
        // If an earlier attempt already stopped the products, recovery must treat this run as
        // interrupted too, even when it fails early.
        bool interrupted = job.Interrupted;
        bool completed = false;
        bool terminalFailure = false;
        // This placeholder appears in the final status if failure comes before the manifest is
        // read.
        string targetVersion = "pending";
        try
        {
        try
        {
            UpdateHighWater highWater = UpdateStorage.Read<UpdateHighWater>(Path.Combine(UpdateStorage.Private, "high-water.json")) ?? new(0, null);
            byte[] envelope = File.ReadAllBytes(Path.Combine(directory, "manifest.json"));
            // A running installer from a crashed worker is detected through the journaled pid,
            // start time and msiexec path.
            bool recoveringInstaller = UpdateWindows.SameRunningProcess(job.InstallerPid, job.InstallerStartedUtc, InstallerPath);
            // This first verification uses the job's creation time, not the current time. Expiry
            // is checked against the clock separately before the notice.
            UpdateManifest manifest = VerifyPolicy(envelope, job.CreatedUtc, highWater, id, VerificationStage.WorkerInitial);
            // The status and notices show the first package's version.
            targetVersion = manifest.Packages[0].Version;
            if (recoveringInstaller)
            {
                if (job.InstallerResumePending)
                    UpdateWindows.ResumePendingInstaller(job.InstallerPid, job.InstallerStartedUtc!.Value, job.InstallerPrimaryThreadId);
                // Never infer a termination code; only the journaled installer identity
                // authorizes a blocking wait for its real exit code.
                using Process installerProcess = Process.GetProcessById(job.InstallerPid);
                if (!UpdateWindows.SameRunningProcess(installerProcess.Id, job.InstallerStartedUtc, InstallerPath))
                    throw new IOException("The recorded installer identity changed during recovery.");
                await WaitForInstallerAsync(installerProcess, targetVersion);
                int exitCode = installerProcess.ExitCode;
                // The installer journal is cleared and saved before the exit code is judged, so a
                // failed recovery does not wait on the same process again.
                job = job with { InstallerPid = 0, InstallerStartedUtc = null, InstallerPrimaryThreadId = 0, InstallerResumePending = false };
                SaveJob(job);
                // 0 and 3010 are accepted; 3010 is Windows Installer's success-but-reboot-required
                // code.
                if (exitCode is not (0 or 3010))
                    throw new IOException($"Windows Installer recovery returned {exitCode}.");
            }
            List<InstalledProduct> products = UpdateWindows.Installed();
            // Only roles listed in the job that are still below the manifest version stay pending,
            // so a package finished by a recovered installer drops out.
            UpdatePackage[] pending = manifest.Packages.Where(package => job.Roles.Contains(package.Role) &&
                products.Any(i => i.Role == package.Role && Version.Parse(i.Version) < Version.Parse(package.Version))).ToArray();
            foreach (string role in job.Roles)
                if (products.All(p => p.Role != role))
                {
                    // A removed product makes the failure terminal, so recovery treats the run as
                    // finished rather than retrying.
                    terminalFailure = true;
                    throw new IOException("A product was removed during the update; it will not be reinstalled automatically.");
                }

            // Nothing left to do, for example when the recovered installer finished the last
            // package, counts as success.
            if (pending.Length == 0)
                completed = true;
            else
            {
                try
                {
                    // Fail before a foreground notice if valid-but-expired metadata can no longer
                    // satisfy the immutable job.
                    VerifyPolicy(envelope, DateTimeOffset.UtcNow, highWater, id, VerificationStage.BeforeNotice);
                }
                catch (InvalidDataException)
                {
                    // Only invalid metadata is terminal here; any other exception leaves the job
                    // for retry.
                    terminalFailure = true;
                    throw;
                }
                // No notice is shown until the envelope, exact package set, and every package file
                // are fully verified.
                foreach (UpdatePackage package in pending)
                    VerifyPackage(Path.Combine(directory, FileName(package)), package, id, VerificationStage.BeforeNotice);
                List<ProductProcess> processes = UpdateWindows.CaptureProcesses(products);
                try
                {
                    // Every UI-capable process is remembered for restart, even those that receive
                    // no notice.
                    foreach (ProductProcess process in processes.Where(p => p.UiCapable))
                        previous.Add((process.Role, process.SessionId));
                    // Only Server and Viewer sessions whose installed version is at least 0.3.1
                    // get a notice, and each session id is notified once.
                    UpdateWindows.NotifyWithoutUi(processes.Where(p => p.UiCapable && p.Role is "Server" or "Viewer" &&
                            products.Any(i => i.Role == p.Role && Version.Parse(i.Version) >= new Version(0, 3, 1)))
                        .Select(p => p.SessionId).Distinct().ToArray(), targetVersion);
                }
                finally
                {
                    // The captured process objects are disposed even if notification throws.
                    foreach (ProductProcess process in processes)
                        process.Dispose();
                }
                DateTimeOffset deadline = DateTimeOffset.UtcNow.AddSeconds(60);
                UpdateStorage.Status("available", targetVersion, deadline,
                    "A required update will close all VelteTix programs and sessions, then restart them. Save your work.");
                UpdateStorage.Event("update-warning", new { id, targetVersion, deadline, sessions = previous.Select(p => new { p.Role, p.Session }).ToArray() });
                Stopwatch countdown = Stopwatch.StartNew();
                Diagnostic("countdown-delay-enter", new { id, delayMs = 60_000, deadline, threadId = Environment.CurrentManagedThreadId, apartment = Thread.CurrentThread.GetApartmentState().ToString() });
                // The countdown takes no cancellation token, so it always runs the full 60
                // seconds.
                await Task.Delay(TimeSpan.FromSeconds(60));
                Diagnostic("countdown-delay-exit", new { id, delayMs = 60_000, elapsedMs = countdown.ElapsedMilliseconds, threadId = Environment.CurrentManagedThreadId, apartment = Thread.CurrentThread.GetApartmentState().ToString() });
                // Policy and files are checked again because a minute has passed since the notice
                // and the metadata may have expired.
                VerifyPolicy(envelope, DateTimeOffset.UtcNow, highWater, id, VerificationStage.AfterCountdown);
                foreach (UpdatePackage package in pending)
                    VerifyPackage(Path.Combine(directory, FileName(package)), package, id, VerificationStage.AfterCountdown);
                // Interrupted and the UI session list are saved before anything is stopped. If the
                // worker dies after this point, the next check relaunches it and recovery restarts
                // the programs.
                job = job with { Interrupted = true, PreviousUi = previous.Select(p => new UpdateUiSession(p.Role, p.Session)).ToArray() };
                SaveJob(job);
                interrupted = true;
                UpdateStorage.Status("installing", targetVersion, DateTimeOffset.UtcNow.AddMinutes(10), "Installing the required update. VelteTix will restart automatically.");
                // CancellationToken.None means stopping the products cannot be cancelled halfway.
                await UpdateWindows.StopAllAsync(products, CancellationToken.None);
                foreach (UpdatePackage target in pending)
                {
                    // This check repeats for every package, because an earlier install may take
                    // long enough for the metadata to expire.
                    VerifyPolicy(envelope, DateTimeOffset.UtcNow, highWater, id, VerificationStage.BeforeInstall);
                    VerifyPackage(Path.Combine(directory, FileName(target)), target, id, VerificationStage.BeforeInstall);
                    // Products are stopped again before each install, because a previous installer
                    // run may have started them.
                    await UpdateWindows.StopAllAsync(UpdateWindows.Installed(), CancellationToken.None);
                    // /norestart MUST be followed by a blocking wait; ExitCode is valid only after
                    // Microsoft's native process wait signals exit. UseShellExecute/MSI UI never applies.
                    ProcessStartInfo startInfo = InstallerStart(
                        Path.Combine(directory, FileName(target)), Path.Combine(directory, target.Role + "-install.log"),
                        UpdateWindows.Installed().Single(p => p.Role == target.Role).InstallDirectory);
                    // The installer directory is taken from the product's current installation,
                    // and Single throws if the role has disappeared.
                    UpdateStorage.Event("install-creating", new { id, target.Role, target.Version, target.Sha256 });
                    // Keep a real primary-thread gate through the journal write.
                    using UpdateWindows.SuspendedInstaller suspendedInstaller = UpdateWindows.CreateInstaller(startInfo);
                    Process installer = suspendedInstaller.Process;
                    job = job with
                    {
                        InstallerPid = installer.Id,
                        InstallerStartedUtc = installer.StartTime.ToUniversalTime(),
                        InstallerPrimaryThreadId = suspendedInstaller.PrimaryThreadId,
                        InstallerResumePending = true,
                    };
                    SaveJob(job);
                    UpdateStorage.Event("installer-journaled", new
                    {
                        id, target.Role, installer.Id, job.InstallerStartedUtc,
                        suspendedInstaller.PrimaryThreadId,
                    });
                    suspendedInstaller.Resume();
                    await WaitForInstallerAsync(installer, targetVersion);
                    // The journal is cleared only after the exit has been awaited, because
                    // ExitCode is only valid then.
                    job = job with { InstallerPid = 0, InstallerStartedUtc = null, InstallerPrimaryThreadId = 0, InstallerResumePending = false };
                    SaveJob(job);
                    UpdateStorage.Event("installer-exited", new { id, target.Role, installer.ExitCode });
                    if (installer.ExitCode is not (0 or 3010))
                        throw new IOException($"Windows Installer returned {installer.ExitCode}.");
                    InstalledProduct? updated = UpdateWindows.Installed().SingleOrDefault(p => p.Role == target.Role);
                    // A successful exit code is not enough: the installed version must have
                    // reached at least the target version.
                    if (updated is null || Version.Parse(updated.Version) < Version.Parse(target.Version))
                        throw new IOException("The installed product version did not advance.");
                    UpdateStorage.Log($"{target.Role} updated to {updated.Version}{(installer.ExitCode == 3010 ? "; Windows reported a restart is required, no restart was forced." : ".")}");
                }
                completed = true;
            }
        }
        catch (Exception error)
        {
            // Verification and cryptographic failures are terminal. Anything else, such as an
            // installer exit code of 1603, increments Attempts and retries 15 minutes later.
            if (error is InvalidDataException or CryptographicException) terminalFailure = true;
            UpdateStorage.Log($"Required update failed: {error.GetType().Name}: {error.Message}");
            // Clearing WorkerPid lets a later check see no live worker and relaunch once
            // NextAttemptUtc has passed.
            job = job with { WorkerPid = 0, WorkerStartedUtc = null, NextAttemptUtc = DateTimeOffset.UtcNow.AddMinutes(15), Attempts = job.Attempts + 1 };
            SaveJob(job);
        }
        }
        finally
        {
            // The private staging directory is owned by this worker and must be removed
            // while this instance still owns the internal coordinator.lock.
            bool installerActive = UpdateWindows.SameRunningProcess(
                job.InstallerPid, job.InstallerStartedUtc, InstallerPath);
            // Recovery receives whether products were stopped, whether the run is finished
            // (completed or terminal failure) and whether an installer is still active. It also
            // receives callbacks to restart services, write the final status, restart the
            // remembered UI sessions, record the outcome and remove the run, plus a logger for
            // restart errors.
            UpdateRecovery.Apply(
                interrupted,
                completed || terminalFailure,
                installerActive,
                () => UpdateWindows.RestartServices(UpdateWindows.Installed()),
                () => UpdateStorage.Status(completed ? "completed" : "failed", targetVersion,
                    DateTimeOffset.UtcNow, completed
                        ? "VelteTix has been updated. Saved access and settings are preserved."
                        : "The update could not finish and will retry automatically. Your settings are preserved."),
                () => UpdateWindows.RestartUi(UpdateWindows.Installed(), previous),
                () =>
                {
                    UpdateStorage.Event(completed ? "update-completed" : "update-abandoned", new { id, targetVersion });
                    UpdateStorage.CompleteRun(id);
                },
                error => UpdateStorage.Log($"Automatic restart needs retry: {error.GetType().Name}"));
        }
    }

    private static FileStream? TryLock()
    {
        try
        {
            // FileShare.None makes the open stream itself the lock. A sharing violation surfaces
            // as IOException and returns null, while other exceptions propagate.
            return new(Path.Combine(UpdateStorage.Private, "coordinator.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException) { return null; }
    }

    internal static void ValidateJob(UpdateJob job)
    {
        // RunDirectory's result is discarded here; it is called on the id before the field checks.
        UpdateStorage.RunDirectory(job.Id);
        // The rules are: schema 1, creation at most 5 minutes in the future, one or two distinct
        // roles from Server and Viewer, and a 64-character hex worker hash. A pending resume also
        // needs a pid, thread id and start time, and remembered sessions must have a known role
        // and a positive session id. Any violation throws InvalidDataException to the caller.
        if (job.Schema is not 1 || job.CreatedUtc > DateTimeOffset.UtcNow.AddMinutes(5) ||
            job.Roles.Length is < 1 or > 2 || job.Roles.Distinct().Count() != job.Roles.Length ||
            job.Roles.Any(r => r is not ("Server" or "Viewer")) || job.WorkerSha256.Length != 64 ||
            job.WorkerSha256.Any(c => !Uri.IsHexDigit(c)) ||
            (job.InstallerResumePending && (job.InstallerPid <= 0 || job.InstallerPrimaryThreadId == 0 || job.InstallerStartedUtc is null)) ||
            (job.PreviousUi ?? []).Any(p => p.Role is not ("Server" or "Viewer" or "Admin") || p.Session <= 0))
            throw new InvalidDataException("The protected update job is invalid.");
    }

    private static void SaveJob(UpdateJob job)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        bool completed = false;
        Diagnostic("job-save-enter", new { job.Id, job.Interrupted, installerJournal = job.InstallerPid > 0 });
        try
        {
            // The run-directory copy is written before the current pointer. If the second write
            // fails, completed stays false in the exit diagnostic and the exception propagates.
            UpdateStorage.Write(Path.Combine(UpdateStorage.RunDirectory(job.Id), "job.json"), job);
            UpdateStorage.Write(UpdateStorage.Current, job);
            completed = true;
        }
        finally
        {
            Diagnostic("job-save-exit", new { job.Id, completed, elapsedMs = stopwatch.ElapsedMilliseconds });
        }
    }

    /// <summary>
    /// Installer waits never kill or restart anything; they only refresh status while the process
    /// runs.
    /// </summary>
    private static async Task WaitForInstallerAsync(Process installer, string version)
    {
        Task wait = installer.WaitForExitAsync();
        Stopwatch elapsed = Stopwatch.StartNew();
        bool warned = false;
        while (!wait.IsCompleted)
        {
            // Each 30-second timeout pushes the status deadline 10 minutes ahead, so the status
            // never shows the install as overdue while msiexec is alive.
            try { await wait.WaitAsync(TimeSpan.FromSeconds(30)); }
            catch (TimeoutException)
            {
                // After 20 minutes the log entry is written once and the status message switches
                // to the longer-than-usual text.
                if (!warned && elapsed.Elapsed >= TimeSpan.FromMinutes(20))
                {
                    warned = true;
                    UpdateStorage.Log("Windows Installer is taking longer than 20 minutes; its transaction is being monitored without forced termination or restart.");
                }
                try
                {
                    UpdateStorage.Status("installing", version, DateTimeOffset.UtcNow.AddMinutes(10),
                        warned ? "Windows Installer is taking longer than usual. The update is still running; do not turn off the PC."
                               : "Installing the required update. VelteTix will restart automatically.");
                }
                catch (IOException) { UpdateStorage.Log("Unable to refresh update status while Windows Installer is active."); }
            }
        }
        // Awaiting the finished task makes any fault in the wait itself surface here.
        await wait;
    }

    private static UpdateManifest VerifyPolicy(byte[] envelope, DateTimeOffset now, UpdateHighWater highWater, string? id, VerificationStage stage)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        bool succeeded = false;
        Diagnostic("policy-verification-enter", new { id, stage = stage.ToString(), managedThreadId = Environment.CurrentManagedThreadId, apartment = Thread.CurrentThread.GetApartmentState().ToString() });
        try
        {
            // Verification exceptions pass through unchanged; succeeded stays false, so the exit
            // diagnostic records the failure.
            UpdateManifest manifest = UpdatePolicy.Verify(envelope, now, highWater.Sequence, highWater.PayloadSha256);
            succeeded = true;
            return manifest;
        }
        finally
        {
            Diagnostic("policy-verification-exit", new { id, stage = stage.ToString(), succeeded, elapsedMs = stopwatch.ElapsedMilliseconds });
        }
    }

    private static void VerifyPackage(string path, UpdatePackage package, string? id, VerificationStage stage)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        bool succeeded = false;
        Diagnostic("package-verification-enter", new { id, stage = stage.ToString(), role = package.Role });
        try
        {
            // Each phase reported by PackageTrust is forwarded as its own diagnostic event, tagged
            // with the job id and stage.
            PackageTrust.Verify(path, package, trace => Diagnostic("package-verification-phase", new
            {
                id,
                stage = stage.ToString(),
                trace.Role,
                phase = trace.Phase.ToString(),
                trace.ElapsedMilliseconds,
                trace.ManagedThreadId,
                trace.NativeThreadId,
                apartment = trace.Apartment.ToString(),
                trace.NativeResult,
                trace.Succeeded,
                metadataProperty = trace.MetadataProperty?.ToString(),
            }));
            succeeded = true;
        }
        finally
        {
            Diagnostic("package-verification-exit", new { id, stage = stage.ToString(), package.Role, succeeded, elapsedMs = stopwatch.ElapsedMilliseconds });
        }
    }

    /// <summary>
    /// These stages only label diagnostic events, telling apart the six points where verification
    /// runs.
    /// </summary>
    private enum VerificationStage : int
    {
        Check = 0,
        Download = 1,
        WorkerInitial = 2,
        BeforeNotice = 3,
        AfterCountdown = 4,
        BeforeInstall = 5,
    }

    private static void Diagnostic(string name, object detail)
    {
        // All exceptions are swallowed, so a failing event log can never abort an update step.
        try { UpdateStorage.Event(name, detail); } catch { }
    }

    /// <summary>
    /// The local name is the last segment of the URL path, with any query ignored; a path ending in
    /// /files/Server.msi gives Server.msi.
    /// </summary>
    private static string FileName(UpdatePackage package) => Path.GetFileName(new Uri(package.Url).AbsolutePath);
    private static string Hash(string file)
    {
        using FileStream stream = File.OpenRead(file);
        // Lowercase hex matches the form stored in WorkerSha256, which also comes from this
        // method, so a plain string comparison works.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
