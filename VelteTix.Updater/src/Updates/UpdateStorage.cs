using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace VelteTix.Updates;

/// <summary>The updater's files: a protected private folder (jobs, runs, logs) and the public status file.</summary>
internal static class UpdateStorage
{
    /// <summary>Public folder; the Viewer reads CommonApplicationData + "VelteTix/Updates/status.json".</summary>
    internal static string Public => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelteTix", "Updates");
    internal static string Private => Path.Combine(Public, "private");
    internal static string Current => Path.Combine(Private, "current.json");
    internal static string StatusFile => Path.Combine(Public, "status.json");
    static string Runs => Path.Combine(Private, "runs");
    static readonly object Gate = new();

    /// <summary>Create (or re-protect) the public and private folders and refuse them if their ACLs are unsafe.</summary>
    internal static void Ensure()
    {
        if (!OperatingSystem.IsWindows())
        {
            // Outside Windows the modes are 0755 for the public folder and 0700 for the private
            // and run folders.
            Directory.CreateDirectory(Public, (UnixFileMode)0b111_101_101);
            Directory.CreateDirectory(Private, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Directory.CreateDirectory(Runs, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return;
        }
        // Only the parent is created with inherited permissions. The public and private folders
        // then get explicit protected ACLs.
        Directory.CreateDirectory(Path.GetDirectoryName(Public)!);
        // Protecting before validating means an existing folder is re-protected rather than
        // rejected.
        Protect(Public, readable: true);
        Protect(Private, readable: false);
        Directory.CreateDirectory(Runs);
        ValidateDirectory(Public, true);
        ValidateDirectory(Private, false);
        ValidateDirectory(Runs, false);
    }

    /// <summary>A run's private staging folder; the id is the job's 32 hex digits and nothing else.</summary>
    internal static string RunDirectory(string id)
    {
        // Exactly 32 hex digits, so the id cannot carry separators or "..", and the run stays
        // under Runs.
        if (id is not { Length: 32 } || !id.All(Uri.IsHexDigit))
            throw new InvalidDataException("An update run identifier is invalid.");
        return Path.Combine(Runs, id);
    }

    /// <summary>Remove stale runs (none is current under the coordinator lock), then create a fresh one.</summary>
    internal static string CreateRun(string id)
    {
        string run = RunDirectory(id);
        // The run named by the journal survives the cleanup. A run that cannot be deleted now is
        // left for the next call.
        string? current = Read<UpdateJob>(Current)?.Id;
        foreach (string stale in Directory.GetDirectories(Runs).Where(d => Path.GetFileName(d) != current))
            try { Directory.Delete(stale, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        if (Directory.Exists(run)) throw new IOException("The update run already exists.");
        Directory.CreateDirectory(run);
        ValidateDirectory(run, false);
        return run;
    }

    /// <summary>Clear the journal first, then the run; a file still in use (the worker's image) goes with the next CreateRun.</summary>
    internal static void CompleteRun(string id)
    {
        string run = RunDirectory(id);
        // The journal goes first. A crash between the two steps then leaves only an orphan run,
        // which the next CreateRun deletes.
        if (Read<UpdateJob>(Current)?.Id == id) File.Delete(Current);
        try { if (Directory.Exists(run)) Directory.Delete(run, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log("Update run " + id + " will be removed later: " + ex.Message); }
    }

    /// <summary>Refuse a folder (or an ancestor) that is a reparse point or whose ACL UpdateSecurity rejects.</summary>
    internal static void ValidateDirectory(string directory, bool readable)
    {
        if (!OperatingSystem.IsWindows()) return;
        // Walks up to the root. A missing folder or a reparse point anywhere fails. Only the
        // starting folder gets the full write check; ancestors get the rename check.
        for (DirectoryInfo? item = new(directory), first = item; item is not null; item = item.Parent)
        {
            if (!item.Exists || item.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new UnauthorizedAccessException("An update path is missing or redirected: " + item.FullName);
            UpdateSecurity.ValidateAcl(item.GetAccessControl(), readable, ancestor: item != first);
        }
    }

    /// <summary>
    /// A missing file reads as null. Malformed JSON throws.
    /// </summary>
    internal static T? Read<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path)) : null;

    /// <summary>Atomic replace: a temporary file beside the target, flushed, then moved over it.</summary>
    internal static void Write<T>(string path, T value)
    {
        // The unique temporary name sits beside the target, so the move is a rename on the same
        // volume.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream file = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(file, value);
                // Forces the bytes to disk before the target is replaced.
                file.Flush(true);
            }
            // Replaces the target, retrying sharing violations. After a successful move, the
            // finally's delete finds nothing to remove.
            Retry(() => File.Move(temp, path, true));
        }
        finally { File.Delete(temp); }
    }

    /// <summary>The public status the Viewer's update notice reads (schema 1).</summary>
    internal static void Status(string state, string version, DateTimeOffset deadlineUtc, string message) =>
        Write(StatusFile, new UpdateStatus(1, state, version, deadlineUtc.ToUniversalTime(), message));

    /// <summary>Timestamped line to stderr and, once the private folder exists, to its log. Never throws.</summary>
    internal static void Log(string message)
    {
        string line = DateTimeOffset.UtcNow.ToString("O") + " " + message;
        // Each sink is wrapped separately so that logging never throws and a failed stderr write
        // does not skip the file.
        try { Console.Error.WriteLine(line); } catch { }
        try { if (Directory.Exists(Private)) Append(Path.Combine(Private, "updater.log"), line); } catch { }
    }

    /// <summary>One JSON line per event in the private event journal.</summary>
    internal static void Event(string name, object detail) =>
        Append(Path.Combine(Private, "events.jsonl"), JsonSerializer.Serialize(new { utc = DateTimeOffset.UtcNow, name, detail }));

    static void Append(string path, string line)
    {
        // Gate serializes appends within this process. Retry covers other processes.
        lock (Gate)
            Retry(() =>
            {
                // Rotates above 4 << 20 = 4,194,304 bytes, keeping one previous file with a ".1"
                // suffix.
                if (File.Exists(path) && new FileInfo(path).Length > 4 << 20) File.Move(path, path + ".1", true);
                File.AppendAllText(path, line + Environment.NewLine);
            });
    }

    /// <summary>Another process (the other service, a Viewer reading the status) may hold the file for a moment.</summary>
    static void Retry(Action action)
    {
        // Up to 10 retries 50 ms apart, about half a second, before the eleventh failure
        // propagates. Missing files or folders are never retried.
        for (int attempt = 0; ; attempt++)
            try { action(); return; }
            catch (IOException ex) when (attempt < 10 && ex is not (DirectoryNotFoundException or FileNotFoundException)) { Thread.Sleep(50); }
    }

    /// <summary>SYSTEM and Administrators full control, Users read for the public folder, no inherited entries.</summary>
    static void Protect(string path, bool readable)
    {
        if (!OperatingSystem.IsWindows()) return;
        DirectorySecurity security = new();
        // Protected ACL: inherited entries are dropped rather than copied, so only the entries
        // added here remain.
        security.SetAccessRuleProtection(true, false);
        const InheritanceFlags all = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        foreach (WellKnownSidType sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, all, PropagationFlags.None, AccessControlType.Allow));
        if (readable)
            security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute, all, PropagationFlags.None, AccessControlType.Allow));
        DirectoryInfo directory = new(path);
        // An existing folder has its ACL replaced, not merged.
        if (directory.Exists) directory.SetAccessControl(security);
        else directory.Create(security);
    }
}
