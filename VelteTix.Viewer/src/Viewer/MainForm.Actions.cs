/*
 * Implements the main window's command handlers: desktop shortcuts, opening connections, cloud
 * account and pairing dialogs, availability scans, power actions (the AmtForm dialog and
 * Wake-on-LAN), the session log, and tray lifecycle. Actions that start sessions or power
 * operations check SessionOpeningAllowed before and after each await, so they stop once the window
 * is closing. Power actions first pass through RequireManagedPowerAccess, which gets a cloud
 * permit and checks it against the account state captured before the awaits. TargetKeys and
 * RestoreExistingSession let a new open request reuse an already connected primary session window
 * instead of starting a second one. InitializeLifecycle sets up the tray icon and the exit path
 * that CloseSessionsForExit completes.
 */
using VelteTix.Shared;
using VelteTix.Shared.Help;
using VelteTix.Shared.Localization;
using System.Net.Sockets;
namespace VelteTix.Viewer;

public sealed partial class MainForm : Form
{
    private void Shortcut()
    {
        var computer = Selected;
        if (computer is null) return;
        try
        {
            Save();
            // Characters that are invalid in file names become '_', so a computer named "Lab/PC:1"
            // yields "Lab_PC_1 - VelteTix.lnk" on the desktop.
            var unsafeChars = Path.GetInvalidFileNameChars();
            var name = new string(computer.Name.Select(ch => unsafeChars.Contains(ch) ? '_' : ch).ToArray());
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + " - VelteTix.lnk");
            // An existing shortcut is never overwritten; the IOException reaches the shared error
            // dialog below.
            if (File.Exists(path)) throw new IOException("A shortcut with this name already exists.");
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            dynamic link = shell.CreateShortcut(path);
            link.TargetPath = Environment.ProcessPath;
            link.Arguments = "--connect-id " + computer.Id + " --mode " + mode;
            link.WorkingDirectory = AppContext.BaseDirectory;
            link.Description = computer.Name + " - CymeDex Remote Admin";
            link.Save();
            // Both COM objects from WScript.Shell are released explicitly rather than left to
            // finalization.
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
        catch (Exception exception) { NativeUi.Error(this, exception); }
    }
    private async void QuickConnect()
    {
        var computer = Selected;
        if (computer is null)
        {
            // With nothing selected, the dialog starts from a blank computer in the current group;
            // only an OK result opens the edited copy.
            computer = new Computer { Name = "", Group = Group };
        }
        using var form = new ConnectionForm(computer, true);
        if (form.ShowDialog(this) == DialogResult.OK) await Open(form.Computer);
    }
    private Task OpenSelected()
    {
        return Selected is { } computer ? Open(computer) : Task.CompletedTask;
    }

    private async Task OpenQuickSupport()
    {
        if (!await RequireAccount() || !SessionOpeningAllowed)
        {
            return;
        }
        // Only one quick-support window exists at a time; a live one is brought back instead of
        // creating another.
        if (quickVisit is { IsDisposed: false })
        {
            quickVisit.Show();
            quickVisit.Activate();
            return;
        }
        var visit = new QuickVisitForm(Cloud, OpenTarget);
        quickVisit = visit;
        visit.FormClosed += (_, _) =>
        {
            // The field is cleared only if it still points at this window, so closing an older
            // window cannot drop a newer one.
            if (quickVisit == visit)
            {
                quickVisit = null;
            }
        };
        visit.Show(this);
    }

    private Task Open(Computer computer)
    {
        return OpenTarget(computer, null);
    }

    private async Task<bool> RequireAccount()
    {
        // The account dialog is shown at most once per call; the result is whatever sign-in state
        // it leaves behind.
        if (!Cloud.SignedIn)
        {
            await Account();
        }
        return Cloud.SignedIn;
    }

    private async Task Account()
    {
        try
        {
            using var form = new CloudAccountForm(Cloud);
            form.ShowDialog(this);
            if (Cloud.SignedIn)
            {
                await RefreshManaged();
            }
        }
        catch (Exception exception) { NativeUi.Error(this, exception); }
    }

    private async Task PairComputer()
    {
        try
        {
            if (!await RequireAccount()) return;
            using var form = new CloudPairForm(Cloud);
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                await RefreshManaged();
                status.Text = "Computer saved. Select it and choose a connection mode.";
            }
        }
        catch (Exception exception) { NativeUi.Error(this, exception); }
    }

    private async Task Scan()
    {
        // The targets are taken as an array before the first await, so later list rebuilds do not
        // change what is scanned.
        var targets = list.Items.Cast<ListViewItem>()
            .Where(item => item.Tag is Computer)
            .Select(item => (Computer)item.Tag!)
            .ToArray();
        status.Text = "Scanning saved connections...";
        Func<CancellationToken, Task<CloudComputer[]>>? cloudList = null;
        // The cloud listing is passed only when a cloud target exists and the user is signed in;
        // otherwise null leaves those targets to ScanAsync's own handling.
        if (targets.Any(computer => computer.CloudConnection) && Cloud.SignedIn)
        {
            cloudList = async ct => (await Cloud.Api.ListComputersAsync(ct)).Items;
        }
        var found = await ConnectionAvailability.ScanAsync(
            targets, cloudList,
            (computer, ct) => RemoteClient.ProbeAsync(computer.Host, computer.Port, ct));
        // Results overwrite matching entries and leave availability for other computers untouched.
        foreach (var kv in found) availability[kv.Key] = kv.Value;
        RefreshList();
    }

    private async Task<bool> RequireManagedPowerAccess(Computer computer)
    {
        // The second check covers the case where the window began closing while the account dialog
        // was awaited.
        if (!SessionOpeningAllowed || !await RequireAccount() || !SessionOpeningAllowed)
            return false;
        // The revision and session object are captured so Current() can detect a sign-out or
        // account switch during any await.
        var revision = Cloud.AccountRevision;
        var session = Cloud.Account.Session;
        try
        {
            if (!computer.CloudConnection)
            {
                var registration = await Cloud.Api.RegisterDirectAsync(computer);
                if (!Current()) return false;
                computer.CloudServerId = registration.ServerId;
                computer.CloudGrantId = registration.GrantId;
                // Cloud ids are saved only for computers already in the saved list; a temporary
                // quick-connect computer just keeps them in memory.
                if (computers.Contains(computer)) Save();
            }
            CloudSession authority = await Cloud.Api.DirectSessionAsync(computer, "shutdown");
            if (!Current()) return false;
            // The permit has to match this computer's fingerprint, the "shutdown" purpose, the
            // identity key and the grant id.
            hardwareLicence.Validate(authority.Permit, computer.Fingerprint, "shutdown",
                Cloud.Identity.PublicKey, computer.CloudGrantId);
            return true;
        }
        catch when (!Current()) { return false; }

        bool Current() => SessionOpeningAllowed && revision == Cloud.AccountRevision &&
            ReferenceEquals(session, Cloud.Account.Session) && Cloud.SignedIn;
    }

    private async Task OpenAmt()
    {
        if (!SessionOpeningAllowed || Selected is not { } computer) return;
        try
        {
            if (!await RequireManagedPowerAccess(computer)) return;
            if (!SessionOpeningAllowed) return;
            using var form = new AmtForm(computer, Save, TrackAuxiliarySession);
            form.ShowDialog(this);
        }
        catch (Exception exception)
        {
            // Errors are suppressed once the window is closing, so no dialog appears during exit.
            if (SessionOpeningAllowed) NativeUi.Error(this, exception);
        }
    }

    private async Task Wake()
    {
        if (!SessionOpeningAllowed || Selected is not { } computer) return;
        try
        {
            // Colons and dashes are removed, so "AA-BB-CC-DD-EE-FF" becomes 12 hex digits and then
            // 6 bytes; non-hex text throws and is reported below.
            var mac = Convert.FromHexString(computer.Mac.Replace(":", "").Replace("-", ""));
            if (mac.Length != 6) throw new ArgumentException("Set a valid MAC address in Connection Properties first.");
            // The MAC is checked before any sign-in prompt, so a bad address fails without
            // contacting the cloud.
            if (!await RequireManagedPowerAccess(computer) || !SessionOpeningAllowed) return;
            // Builds the standard magic packet: six 0xFF bytes followed by the MAC repeated 16
            // times, 102 bytes in all, broadcast to UDP port 9.
            var packet = Enumerable.Repeat((byte)0xff, 6).Concat(Enumerable.Range(0, 16).SelectMany(_ => mac)).ToArray();
            using var udp = new UdpClient { EnableBroadcast = true };
            await udp.SendAsync(packet, new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, 9));
            if (SessionOpeningAllowed) status.Text = "Wake-on-LAN packet sent.";
        }
        catch (Exception exception)
        {
            if (SessionOpeningAllowed) NativeUi.Error(this, exception);
        }
    }

    private void OpenLog()
    {
        try
        {
            Directory.CreateDirectory(AppFiles.Root);
            var path = Path.Combine(AppFiles.Root, "sessions.log");
            // An empty file is created when none exists, so Notepad always opens a real file; the
            // path is quoted to allow spaces.
            if (!File.Exists(path)) File.WriteAllText(path, "");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", "\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception exception) { NativeUi.Error(this, exception); }
    }

    private void Help()
    {
        AppHelp.Show(this, "Viewer", "start");
    }
    /// <summary>
    /// Becomes false once quitting or exit has begun, or while the form is disposing or already
    /// disposed.
    /// </summary>
    internal bool SessionOpeningAllowed => !quitting && !exitReady && !IsDisposed && !Disposing;

    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    internal Func<string, bool>? ConfirmSessionClose { get; set; }

    /// <summary>
    /// Counts only primary windows that are still connected and not disposed.
    /// </summary>
    internal int ActiveSessionCount =>
        activeWindows.Values.Count(entry => entry.Primary && entry.Connected && !entry.Form.IsDisposed);

    /// <summary>
    /// Builds every identity under which a target can match an open session. For example, a direct
    /// host "[FE80::0001]" on port 7000 with no gateway gives "direct:fe80::1:7000".
    /// </summary>
    private static string[] TargetKeys(Computer computer)
    {
        var keys = new List<string>();
        if (!string.IsNullOrWhiteSpace(computer.CloudServerId))
        {
            keys.Add("cloud:" + computer.CloudServerId.Trim());
        }
        var fingerprint = computer.Fingerprint.Replace(" ", "").Replace(":", "");
        // Only a 64-hex-digit fingerprint, after spaces and colons are removed, becomes a
        // certificate key.
        if (fingerprint.Length == 64 && fingerprint.All(Uri.IsHexDigit))
        {
            keys.Add("certificate:" + fingerprint);
        }
        if (!computer.CloudConnection && !string.IsNullOrWhiteSpace(computer.Host))
        {
            var host = computer.Host.Trim().Trim('[', ']').TrimEnd('.');
            if (System.Net.IPAddress.TryParse(host, out var parsed)) host = parsed.ToString();
            var gateway = string.IsNullOrWhiteSpace(computer.GatewayHost) ? ""
                : $"{computer.GatewayHost.Trim().TrimEnd('.')}:{computer.GatewayPort}/";
            keys.Add($"direct:{gateway}{host}:{computer.Port}");
        }
        // The bookmark id is a fallback used only when no stronger key exists.
        if (keys.Count == 0 && !string.IsNullOrEmpty(computer.Id))
        {
            keys.Add("bookmark:" + computer.Id);
        }
        return keys.ToArray();
    }

    internal bool RestoreExistingSession(Computer computer)
    {
        var keys = TargetKeys(computer);
        // The loop walks a copy, so changes to activeWindows made during DisconnectSessionAsync
        // cannot break the enumeration.
        foreach (var entry in activeWindows.Values.ToArray())
        {
            if (entry.Primary && !entry.Form.IsDisposed &&
                entry.Keys.Intersect(keys, StringComparer.OrdinalIgnoreCase).Any())
            {
                if (!entry.Connected)
                {
                    // A matching window that is no longer connected is torn down and the search
                    // continues, so the caller opens a fresh session.
                    DisconnectSessionAsync(entry.Form);
                    continue;
                }
                ShowSession(entry);
                status.Text = UiText.F("Connected to {0}", entry.ComputerName);
                return true;
            }
        }
        return false;
    }

    private static void ShowSession(SessionWindow entry)
    {
        // A minimized window is restored first; otherwise Show and Activate would leave it on the
        // taskbar.
        if (entry.Form.WindowState == FormWindowState.Minimized)
        {
            entry.Form.WindowState = FormWindowState.Normal;
        }
        entry.Form.Show();
        entry.Form.BringToFront();
        entry.Form.Activate();
    }

    private void InitializeLifecycle()
    {
        trayMenu = new ContextMenuStrip();
        trayMenu.Opening += (_, _) => RebuildTrayMenu();
        tray = new NotifyIcon
        {
            Icon = Icon!,
            Text = "VelteTix Viewer",
            ContextMenuStrip = trayMenu,
            Visible = true
        };
        tray.DoubleClick += (_, _) => RestoreFromTray();
        trayState = new WindowTrayState(this, OnHiddenToTray);
        FormClosing += (_, e) =>
        {
            // Exit goes ahead for non-user close reasons, after exit is already confirmed, or
            // while an update installs. Setting Cancel to false overrides a cancel from any
            // earlier FormClosing handler.
            if (e.CloseReason != CloseReason.UserClosing || exitReady ||
                UpdateNotification.InstallationInProgress())
            {
                e.Cancel = false;
                exitReady = true;
                if (trayState is { }) trayState.AllowClose = true;
                CloseSessionsForExit();
            }
        };
        UiText.LanguageChanged += RefreshTrayLanguage;
        RebuildTrayMenu();
    }

    private void OnHiddenToTray()
    {
        if (tray is null || exitReady) return;
        tray.Visible = true;
        // The balloon tip is shown at most once per run, the first time the window hides to the
        // tray.
        if (!noticeShown)
        {
            noticeShown = true;
            tray.ShowBalloonTip(4000, UiText.T("Viewer is still running"),
                UiText.T("Active sessions stay connected. Double-click this icon to reopen Viewer."),
                ToolTipIcon.Info);
        }
    }

    internal void RestoreFromTray()
    {
        if (!exitReady && !quitting) trayState?.Restore();
    }

    private void RefreshTrayLanguage()
    {
        if (IsDisposed || exitReady) return;
        // LanguageChanged may fire on another thread, so the rebuild is marshalled to the UI
        // thread once a handle exists.
        if (IsHandleCreated && InvokeRequired) BeginInvoke(RebuildTrayMenu);
        else RebuildTrayMenu();
    }
}
