using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace VelteTix.Updates;

/// <summary>A per-machine VelteTix product found by its role's MSI upgrade code.</summary>
internal sealed record InstalledProduct(string Role, string Version, string Updater, string InstallDirectory);

/// <summary>A running process whose image lies in a product's install directory.</summary>
internal sealed class ProductProcess(string role, int sessionId, bool uiCapable, Process process) : IDisposable
{
    internal string Role => role;
    internal int SessionId => sessionId;
    /// <summary>The role's UI program, running in a user session (so RestartUi can start it there again).</summary>
    internal bool UiCapable => uiCapable;
    internal Process Process => process;
    public void Dispose() => process.Dispose();
}

/// <summary>Windows side of an update: MSI inventory, processes, services, user sessions, the suspended installer.</summary>
internal static class UpdateWindows
{
    static readonly string[] Roles = ["Server", "Viewer"];

    /// <summary>The SCM name of a role's update service, as the product's installer registers it.</summary>
    internal static string UpdaterService(string role)
    {
        // Called only for its throw, so an unknown role never becomes a service name.
        UpdatePolicy.RoleUpgradeCode(role);
        return "VelteTix" + role + "Updater";
    }

    /// <summary>The role's UI program in its install directory ("VelteTix Viewer.exe", "VelteTix Server.exe").</summary>
    static string UiExecutable(InstalledProduct product) => Path.Combine(product.InstallDirectory, "VelteTix " + product.Role + ".exe");

    /// <summary>Per-machine products related to the fixed upgrade codes, with validated install directories.</summary>
    internal static List<InstalledProduct> Installed()
    {
        List<InstalledProduct> result = [];
        foreach (string role in Roles)
        {
            // 39 characters hold a braced GUID of 38 characters plus the terminator.
            StringBuilder code = new(39);
            for (uint index = 0; ; index++)
            {
                uint error = MsiEnumRelatedProducts("{" + UpdatePolicy.RoleUpgradeCode(role) + "}", 0, index, code);
                // NoMoreItems ends the enumeration. Any other non-zero code throws through Check.
                if (error == NoMoreItems) break;
                Check(error);
                string product = code.ToString();
                // Only per-machine products are kept; other assignment types are skipped.
                if (ProductInfo(product, "AssignmentType") != "1") continue;
                // A second per-machine product for one role is refused instead of one being
                // picked.
                if (result.Any(p => p.Role == role)) throw new IOException($"More than one {role} installation is registered.");
                string version = ProductInfo(product, "VersionString"), location = ProductInfo(product, "InstallLocation");
                if (!Version.TryParse(version, out _) || !Path.IsPathFullyQualified(location))
                    throw new IOException($"The {role} installation has no usable version or location.");
                // Trimming the trailing separator keeps the prefix checks, which append exactly
                // one separator, correct.
                string directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(location));
                // The install directory must pass the reparse and ACL checks as a readable folder.
                UpdateStorage.ValidateDirectory(directory, true);
                result.Add(new(role, version, Path.Combine(directory, "VelteTix Updater.exe"), directory));
            }
        }
        return result;
    }

    /// <summary>True only while the process with this id, creation time and image is still running.</summary>
    internal static bool SameRunningProcess(int pid, DateTimeOffset? startedUtc, string path)
    {
        if (pid <= 0 || startedUtc is null) return false;
        IntPtr handle = OpenProcess(QueryLimited | Synchronize, false, pid);
        if (handle == IntPtr.Zero) return false;
        try
        {
            // A zero wait times out only while the process runs. Exact creation time and image
            // path must both match, so a reused pid does not count.
            return WaitForSingleObject(handle, 0) == WaitTimeout
                && GetProcessTimes(handle, out long created, out _, out _, out _)
                && DateTime.FromFileTime(created).ToUniversalTime() == startedUtc.Value.UtcDateTime
                && string.Equals(ImagePath(handle), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
        }
        finally { CloseHandle(handle); }
    }

    /// <summary>Resume a journaled installer whose primary thread may still be suspended (resuming twice is harmless).</summary>
    internal static void ResumePendingInstaller(int pid, DateTimeOffset startedUtc, uint threadId)
    {
        // The process identity is proven before its thread is touched.
        if (!SameRunningProcess(pid, startedUtc, UpdateCoordinator.InstallerPath))
            throw new IOException("The journaled installer is no longer running.");
        IntPtr thread = OpenThread(ThreadSuspendResume | ThreadQueryLimited, false, threadId);
        if (thread == IntPtr.Zero) throw new Win32Exception();
        try
        {
            // Thread ids can be reused, so the thread must belong to the journaled process.
            if (GetProcessIdOfThread(thread) != (uint)pid) throw new IOException("The journaled installer thread belongs to another process.");
            // ResumeThread returns the previous suspend count, and uint.MaxValue signals failure.
            // Resuming a thread that is already running returns 0.
            if (ResumeThread(thread) == uint.MaxValue) throw new Win32Exception();
        }
        finally { CloseHandle(thread); }
    }

    /// <summary>Every other process whose image lies under a product's install directory (the deepest one owns it).</summary>
    internal static List<ProductProcess> CaptureProcesses(List<InstalledProduct> products)
    {
        List<ProductProcess> result = [];
        foreach (Process process in Process.GetProcesses())
        {
            // This process is excluded. A process whose image cannot be read is skipped.
            string? image = process.Id == Environment.ProcessId ? null : ImagePath(process.Id);
            // With nested directories the longest match owns the process: for C:\A and C:\A\B, an
            // image under C:\A\B belongs to B.
            InstalledProduct? owner = image is null ? null : products
                .Where(p => image.StartsWith(p.InstallDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                .MaxBy(p => p.InstallDirectory.Length);
            if (owner is null) { process.Dispose(); continue; }
            // UI-capable means a non-zero session and exactly the role's UI executable.
            bool ui = process.SessionId != 0 && string.Equals(image, UiExecutable(owner), StringComparison.OrdinalIgnoreCase);
            result.Add(new(owner.Role, process.SessionId, ui, process));
        }
        return result;
    }

    /// <summary>A system message box in each session (no wait, gone after the countdown); failures are logged only.</summary>
    internal static void NotifyWithoutUi(int[] sessions, string version)
    {
        const string title = "VelteTix update";
        string text = $"VelteTix {version} is a required update. In one minute all VelteTix programs and sessions will close, "
            + "the update will install and VelteTix will restart. Save your work.";
        // Lengths are passed in bytes, two per UTF-16 character. The call does not wait, and the
        // box closes after 60 seconds.
        foreach (int session in sessions)
            if (!WTSSendMessage(IntPtr.Zero, session, title, title.Length * 2, text, text.Length * 2, 0x30 | 0x10000 | 0x40000, 60, out _, false))
                UpdateStorage.Log($"Session {session} could not be notified of the update: {Marshal.GetLastPInvokeError()}");
    }

    /// <summary>Stop the products' services, then end their remaining processes; refuse if one survives.</summary>
    internal static async Task StopAllAsync(List<InstalledProduct> products, CancellationToken ct)
    {
        // Services are stopped first, then the remaining processes are killed.
        foreach ((string name, _) in Services(products)) await ControlAsync(name, false, ct);
        // Attempts 0 to 2 kill and wait. If processes remain at attempt 3, it throws.
        for (int attempt = 0; ; attempt++)
        {
            List<ProductProcess> running = CaptureProcesses(products);
            try
            {
                if (running.Count == 0) return;
                if (attempt == 3) throw new IOException("A VelteTix program did not stop for the update.");
                foreach (ProductProcess process in running)
                    try { process.Process.Kill(); } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
                // Each round waits at most 30 seconds. A timeout falls through to a fresh capture.
                try { await Task.WhenAll(running.Select(p => p.Process.WaitForExitAsync(ct))).WaitAsync(TimeSpan.FromSeconds(30), ct); }
                catch (TimeoutException) { }
            }
            finally
            {
                // Every captured handle is disposed each round, including on throw.
                foreach (ProductProcess process in running) process.Dispose();
            }
        }
    }

    /// <summary>Start the products' automatic services again.</summary>
    internal static void RestartServices(List<InstalledProduct> products)
    {
        foreach ((string name, bool automatic) in Services(products))
            if (automatic) ControlAsync(name, true, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>Start the role's UI again in each session that had it and still has a user; never throws for a gone session.</summary>
    internal static void RestartUi(List<InstalledProduct> products, IEnumerable<(string Role, int Session)> sessions)
    {
        // Captured once, so sessions already running the role's UI are skipped.
        List<ProductProcess> running = CaptureProcesses(products);
        try
        {
            foreach ((string role, int session) in sessions)
            {
                InstalledProduct? product = products.FirstOrDefault(p => p.Role == role);
                if (product is null || !File.Exists(UiExecutable(product))
                    || running.Any(p => p.UiCapable && p.Role == role && p.SessionId == session)) continue;
                try { StartInSession(UiExecutable(product), product.InstallDirectory, session); }
                catch (Win32Exception ex) { UpdateStorage.Log($"{role} was not restarted in session {session}: {ex.Message}"); }
            }
        }
        finally
        {
            foreach (ProductProcess process in running) process.Dispose();
        }
    }

    /// <summary>msiexec created with CREATE_SUSPENDED, so its identity can be journaled before it runs.</summary>
    internal static SuspendedInstaller CreateInstaller(ProcessStartInfo start)
    {
        // The program path is always quoted verbatim. Arguments use the escaping in Quote.
        StringBuilder command = new(Quote(start.FileName, true));
        foreach (string argument in start.ArgumentList) command.Append(' ').Append(Quote(argument, false));
        StartupInfo info = new() { Size = Marshal.SizeOf<StartupInfo>() };
        string? directory = string.IsNullOrEmpty(start.WorkingDirectory) ? null : start.WorkingDirectory;
        // Created suspended and without a window, so its identity can be journaled before any of
        // its code runs.
        if (!CreateProcess(start.FileName, command, IntPtr.Zero, IntPtr.Zero, false, CreateSuspended | CreateNoWindow, IntPtr.Zero, directory, ref info, out ProcessInformation created))
            throw new Win32Exception();
        return new(created);
    }

    internal sealed class SuspendedInstaller : IDisposable
    {
        readonly ProcessInformation created;
        bool resumed;

        internal SuspendedInstaller(ProcessInformation created)
        {
            this.created = created;
            PrimaryThreadId = (uint)created.ThreadId;
            try
            {
                Process = Process.GetProcessById(created.ProcessId);
                // Opens the process handle now, while the suspended process certainly exists.
                _ = Process.SafeHandle;
            }
            catch { Dispose(); throw; }
        }

        internal Process Process { get; } = null!;
        internal uint PrimaryThreadId { get; }

        internal void Resume()
        {
            if (ResumeThread(created.Thread) == uint.MaxValue) throw new Win32Exception();
            resumed = true;
        }

        /// <summary>An installer that never ran is ended (1602, user cancel); handles are closed.</summary>
        public void Dispose()
        {
            // An installer that was never resumed is ended with exit code 1602 before its handles
            // are closed.
            if (!resumed) TerminateProcess(created.Process, 1602);
            CloseHandle(created.Thread);
            CloseHandle(created.Process);
            Process?.Dispose();
        }
    }

    static void StartInSession(string executable, string directory, int session)
    {
        // Fails with a Win32Exception for a session that has no logged-on user. RestartUi logs it.
        if (!WTSQueryUserToken(session, out IntPtr token)) throw new Win32Exception();
        IntPtr environment = IntPtr.Zero;
        try
        {
            if (!CreateEnvironmentBlock(out environment, token, false)) throw new Win32Exception();
            StartupInfo info = new() { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
            if (!CreateProcessAsUser(token, executable, new StringBuilder(Quote(executable, true)), IntPtr.Zero, IntPtr.Zero, false,
                    UnicodeEnvironment, environment, directory, ref info, out ProcessInformation created))
                throw new Win32Exception();
            // The started UI is not tracked, so both handles are closed at once.
            CloseHandle(created.Thread);
            CloseHandle(created.Process);
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            CloseHandle(token);
        }
    }

    static async Task ControlAsync(string name, bool start, CancellationToken ct)
    {
        IntPtr manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager == IntPtr.Zero) throw new Win32Exception();
        IntPtr service = OpenService(manager, name, ServiceStart | ServiceStop | ServiceQueryStatus);
        try
        {
            if (service == IntPtr.Zero) throw new Win32Exception();
            bool sent = start ? StartService(service, 0, IntPtr.Zero) : ControlService(service, 1, out _);
            int error = Marshal.GetLastPInvokeError();
            // Any other failure to send the start or stop throws.
            if (!sent && error != (start ? 1056 : 1062)) throw new Win32Exception(error); // already running / not active
            // 120 polls at 500 ms is one minute. A timeout is logged only and does not throw.
            for (int wait = 0; wait < 120; wait++)
            {
                if (!QueryServiceStatus(service, out ServiceStatus status)) throw new Win32Exception();
                if (status.State == (start ? 4 : 1)) return;
                await Task.Delay(500, ct);
            }
            UpdateStorage.Log($"Service {name} did not {(start ? "start" : "stop")} within a minute.");
        }
        finally
        {
            if (service != IntPtr.Zero) CloseServiceHandle(service);
            CloseServiceHandle(manager);
        }
    }

    /// <summary>Win32 services whose image lies under a product's install directory, and whether they start automatically.</summary>
    static List<(string Name, bool Automatic)> Services(List<InstalledProduct> products)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using RegistryKey root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services")
            ?? throw new IOException("The service registry is missing.");
        List<(string, bool)> result = [];
        foreach (string name in root.GetSubKeyNames())
        {
            using RegistryKey? key = root.OpenSubKey(name);
            // Entries without a string ImagePath or an int Type, or with none of the 0x30 type
            // bits, are skipped.
            if (key?.GetValue("ImagePath") is not string command || key.GetValue("Type") is not int type || (type & 0x30) == 0) continue;
            // A quoted path ends at the closing quote. An unquoted one ends just after the first
            // ".exe".
            int end = command.StartsWith('"') ? command.IndexOf('"', 1) : command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4;
            // A missing ".exe" gives -1 + 4 = 3, and a missing closing quote gives -1, so both are
            // skipped.
            if (end < 4) continue;
            // Environment variables are expanded only after the image path is cut from its
            // arguments.
            string image = Environment.ExpandEnvironmentVariables(command[(command.StartsWith('"') ? 1 : 0)..end]);
            if (products.Any(p => image.StartsWith(p.InstallDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                result.Add((name, key.GetValue("Start") is 2));
        }
        return result;
    }

    static string ProductInfo(string product, string property)
    {
        // A value longer than 512 characters fails through Check instead of being truncated.
        uint length = 512;
        StringBuilder value = new((int)length);
        Check(MsiGetProductInfo(product, property, value, ref length));
        return value.ToString();
    }

    static string? ImagePath(int pid)
    {
        IntPtr handle = OpenProcess(QueryLimited, false, pid);
        if (handle == IntPtr.Zero) return null;
        try { return ImagePath(handle); }
        finally { CloseHandle(handle); }
    }

    static string? ImagePath(IntPtr handle)
    {
        StringBuilder path = new(1024);
        int length = path.Capacity;
        return QueryFullProcessImageName(handle, 0, path, ref length) ? path.ToString() : null;
    }

    /// <summary>Windows command-line quoting, the same as Process.Start's for an ArgumentList.</summary>
    static string Quote(string argument, bool program)
    {
        if (program) return "\"" + argument + "\"";
        // An argument with no whitespace or quote passes unchanged. An empty one becomes "".
        if (argument.Length > 0 && !argument.Any(c => char.IsWhiteSpace(c) || c == '"')) return argument;
        StringBuilder result = new("\"");
        for (int i = 0; i < argument.Length; i++)
        {
            int slashes = 0;
            // Backslashes are doubled only before a quote or at the end. For example, C:\My Dir\
            // becomes "C:\My Dir\\" and say "hi" becomes "say \"hi\"".
            while (i < argument.Length && argument[i] == '\\') { slashes++; i++; }
            if (i == argument.Length) { result.Append('\\', slashes * 2); break; }
            result.Append('\\', argument[i] == '"' ? slashes * 2 + 1 : slashes).Append(argument[i]);
        }
        return result.Append('"').ToString();
    }

    static void Check(uint error)
    {
        if (error != 0) throw new Win32Exception((int)error);
    }

    const uint NoMoreItems = 259, QueryLimited = 0x1000, Synchronize = 0x100000, WaitTimeout = 258,
        ThreadSuspendResume = 0x0002, ThreadQueryLimited = 0x0800, CreateSuspended = 0x4, CreateNoWindow = 0x08000000,
        UnicodeEnvironment = 0x400, ScManagerConnect = 0x1, ServiceQueryStatus = 0x4, ServiceStart = 0x10, ServiceStop = 0x20;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct StartupInfo
    {
        public int Size; public string? Reserved, Desktop, Title;
        public int X, Y, Width, Height, Columns, Rows, FillAttribute, Flags; public short ShowWindow, Reserved2;
        public IntPtr Reserved3, StdInput, StdOutput, StdError;
    }
    internal struct ProcessInformation { public IntPtr Process, Thread; public int ProcessId, ThreadId; }
    struct ServiceStatus { public int Type, State, Accepted, Win32Exit, SpecificExit, Checkpoint, WaitHint; }

    [DllImport("msi.dll", CharSet = CharSet.Unicode)] static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index, StringBuilder product);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] static extern uint MsiGetProductInfo(string product, string property, StringBuilder value, ref uint length);
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder path, ref int length);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll")] static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenThread(uint access, bool inherit, uint id);
    [DllImport("kernel32.dll", SetLastError = true)] static extern uint GetProcessIdOfThread(IntPtr thread);
    [DllImport("kernel32.dll", SetLastError = true)] static extern uint ResumeThread(IntPtr thread);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool TerminateProcess(IntPtr process, uint exitCode);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateProcess(string application, StringBuilder command, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string? directory, ref StartupInfo info, out ProcessInformation created);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateProcessAsUser(IntPtr token, string application, StringBuilder command, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string directory, ref StartupInfo info, out ProcessInformation created);
    [DllImport("userenv.dll", SetLastError = true)] static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
    [DllImport("userenv.dll", SetLastError = true)] static extern bool DestroyEnvironmentBlock(IntPtr environment);
    [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQueryUserToken(int session, out IntPtr token);
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool WTSSendMessage(IntPtr server, int session, string title, int titleBytes, string message, int messageBytes, int style, int timeout, out int response, bool wait);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr OpenService(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool ControlService(IntPtr service, uint control, out ServiceStatus status);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool QueryServiceStatus(IntPtr service, out ServiceStatus status);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool StartService(IntPtr service, int count, IntPtr arguments);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool CloseServiceHandle(IntPtr handle);
}
