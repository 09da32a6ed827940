/*
 * Tracks remote session windows and the tray menu that lists them, and keeps the account's
 * computers in the address book in step with the cloud account. TrackSession registers each
 * session window in activeWindows and sessionWindows and wires its minimize, close-confirmation
 * and close-cleanup handlers, each of which rebuilds the tray menu. Disconnect and quit paths set
 * the Disconnecting or quitting flags before closing windows, so the confirmation prompt is
 * skipped. Managed refreshes are coalesced through managedSyncRequested and managedSyncTask into
 * one running loop, which validates the server list and merges it into computers.
 */
using VelteTix.Shared;
using VelteTix.Shared.Cloud;
using VelteTix.Shared.Help;
using VelteTix.Shared.Localization;
using VelteTix.Shared.Net;
using VelteTix.Shared.Protocol;
using VelteTix.Shared.Realtime;

namespace VelteTix.Viewer;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Rebuilds the whole tray menu from current state; it returns early before the tray exists and
    /// after DisposeLifecycle has cleared it.
    /// </summary>
    private void RebuildTrayMenu()
    {
        if (trayMenu is null || tray is null) return;
        // The old items are disposed before Clear because every rebuild replaces them, and the
        // array snapshot keeps the loop off the live collection.
        foreach (var old in trayMenu.Items.Cast<ToolStripItem>().ToArray()) old.Dispose();
        trayMenu.Items.Clear();
        trayMenu.Items.Add(UiText.T("Open Viewer"), null, (_, _) => RestoreFromTray());
        var active = new ToolStripMenuItem(UiText.F("Active sessions ({0})", ActiveSessionCount));
        if (ActiveSessionCount == 0)
        {
            active.DropDownItems.Add(new ToolStripMenuItem(UiText.T("No active sessions")) { Enabled = false });
        }

        // Only primary, connected sessions get a submenu, so auxiliary windows from
        // TrackAuxiliarySession never appear here.
        foreach (var entry in activeWindows.Values.Where(entry => entry.Primary && entry.Connected).ToArray())
        {
            if (entry.Form.IsDisposed) continue;
            // A Kind with no matching row yields the default tuple, whose Title is null, so the
            // raw kind string is shown instead.
            var mode = ModeDefinitions.FirstOrDefault(x => x.Mode == entry.Kind).Title ?? entry.Kind;
            var session = new ToolStripMenuItem($"{entry.ComputerName} — {UiText.T(mode)}");
            session.DropDownItems.Add(UiText.T("Open"), null, (_, _) => ShowSession(entry));
            session.DropDownItems.Add(UiText.T("Disconnect"), null, async (_, _) => await DisconnectSessionAsync(entry.Form));
            active.DropDownItems.Add(session);
        }

        trayMenu.Items.Add(active);
        trayMenu.Items.Add(UiText.T("Hide to tray"), null, (_, _) => trayState?.Hide());
        // This entry is disabled when there are no active sessions, matching the placeholder item
        // added above.
        trayMenu.Items.Add(UiText.T("Disconnect all sessions"), null, async (_, _) => await DisconnectAllSessionsAsync()).Enabled =
            ActiveSessionCount != 0;
        var help = new ToolStripMenuItem(UiText.T("&Help"));
        help.DropDownItems.Add(UiText.T("User guide"), null, (_, _) => AppHelp.Show(this, "Viewer", "start"));
        help.DropDownItems.Add(UiText.T("Troubleshooting"), null, (_, _) => AppHelp.Show(this, "Viewer", "troubleshooting"));
        help.DropDownItems.Add(UiText.T("&Language..."), null, (_, _) => UiText.ShowLanguageDialog(this));
        trayMenu.Items.Add(help);
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add(UiText.T("Quit Viewer"), null, async (_, _) => await QuitViewerAsync());
        tray.Text = UiText.TrayText(UiText.F("VelteTix Viewer — {0} session(s)", ActiveSessionCount));
    }

    /// <summary>
    /// Registers a session window once; a second call for the same window is ignored. When
    /// ownedClient is given, this class disposes that client when the window closes.
    /// </summary>
    internal void TrackSession(Form window, string computerName, string kind,
        RemoteClient? ownedClient = null, bool confirmOnClose = true,
        Computer? computer = null, bool primary = true)
    {
        if (activeWindows.ContainsKey(window)) return;
        var entry = new SessionWindow(window, computerName, kind,
            ownedClient is null ? null : () => ownedClient.DisposeAsync().AsTask(), ownedClient, primary,
            computer is null ? Array.Empty<string>() : TargetKeys(computer));
        activeWindows.Add(window, entry);
        // Minimizing is blocked: the button is hidden, and the Resize handler below restores a
        // window that gets minimized anyway.
        window.MinimizeBox = false;
        window.Resize += (_, _) =>
        {
            if (window.IsDisposed || entry.Restoring || entry.Disconnecting ||
                window.WindowState != FormWindowState.Minimized) return;
            // Restoring guards against re-entry, because setting WindowState inside the queued
            // callback raises Resize again.
            entry.Restoring = true;
            try
            {
                // The restore is queued rather than done inside Resize. BeginInvoke throws
                // InvalidOperationException when this form has no handle, and the catch then
                // clears the flag.
                BeginInvoke(() =>
                {
                    try
                    {
                        if (!window.IsDisposed && !entry.Disconnecting &&
                            window.WindowState == FormWindowState.Minimized)
                        {
                            window.WindowState = FormWindowState.Normal;
                            window.Show();
                        }
                    }
                    finally { entry.Restoring = false; }
                });
            }
            catch (InvalidOperationException)
            {
                entry.Restoring = false;
            }
        };
        window.FormClosing += (_, args) =>
        {
            // The prompt only appears for a user close of a session that is not already being
            // disconnected, approved, quit or exited, and not during an update installation.
            if (!confirmOnClose || args.CloseReason != CloseReason.UserClosing || entry.Disconnecting ||
                entry.CloseApproved || quitting || exitReady || UpdateNotification.InstallationInProgress()) return;
            // ConfirmSessionClose, when set, replaces the message box. The box defaults to No, so
            // pressing Enter keeps the session.
            bool confirmed = ConfirmSessionClose?.Invoke(computerName) ??
                MessageBox.Show(window, UiText.F("Are you sure you want to close the session to {0}?", computerName), UiText.T("Disconnect"), MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) is DialogResult.Yes;
            if (!confirmed)
            {
                args.Cancel = true;
                return;
            }
            // CloseApproved keeps later user close attempts on this window from asking again.
            entry.CloseApproved = true;
        };
        if (ownedClient is not null)
        {
            // Client disconnects may be raised off the UI thread, so the tray rebuild is
            // marshalled with BeginInvoke and skipped once this form is gone.
            entry.Disconnected = _ =>
            {
                if (!IsDisposed && IsHandleCreated)
                {
                    try { BeginInvoke(RebuildTrayMenu); }
                    catch (InvalidOperationException) { }
                }
            };
            ownedClient.Disconnected += entry.Disconnected;
        }
        sessionWindows.Add(window);
        window.FormClosed += (_, _) =>
        {
            // Remove returns the entry only once, so the client is unsubscribed and disposed once
            // per window; disposal runs fire-and-forget.
            if (activeWindows.Remove(window, out var finished) && finished.Client is not null)
            {
                if (finished.Disconnected is not null) finished.Client.Disconnected -= finished.Disconnected;
                _ = DisposeSessionClientAsync(finished.Client);
            }
            sessionWindows.Remove(window);
            // During exit the tray is being torn down, so no rebuild is attempted.
            if (!exitReady && !IsDisposed) RebuildTrayMenu();
        };
        RebuildTrayMenu();
    }

    private void TrackAuxiliarySession(Form window, string computerName, string kind)
    {
        // Auxiliary windows still ask before closing but are not primary, so the tray menu does
        // not list them. They also own no client.
        TrackSession(window, computerName, kind, confirmOnClose: true, primary: false);
    }

    private static async Task DisposeSessionClientAsync(RemoteClient client)
    {
        // Disposal errors are swallowed because this runs fire-and-forget from FormClosed.
        try { await client.DisposeAsync(); }
        catch (Exception) { }
    }

    internal async Task DisconnectSessionAsync(Form window)
    {
        // The Disconnecting check makes repeated calls for the same window a no-op.
        if (!activeWindows.TryGetValue(window, out var session) || session.Disconnecting) return;
        // Setting Disconnecting before Close makes the FormClosing handler skip the confirmation
        // prompt.
        session.Disconnecting = true;
        try
        {
            if (!window.IsDisposed) window.Close();
            if (session.Disconnect is not null)
            {
                // Client disposal gets at most five seconds. A timeout surfaces as an exception,
                // which the catch below swallows, and the window is still disposed in finally.
                await session.Disconnect().WaitAsync(TimeSpan.FromSeconds(5));
            }
        }
        catch (Exception) { }
        finally
        {
            if (!window.IsDisposed) window.Dispose();
        }
    }

    private async Task DisconnectAllSessionsAsync()
    {
        // The keys are copied first because each close removes its window from activeWindows.
        // Sessions are disconnected one after another, each with its own five-second limit.
        foreach (var window in activeWindows.Keys.ToArray()) await DisconnectSessionAsync(window);
    }

    /// <summary>
    /// Returns true only when the quit went ahead; it returns false if a quit or exit is already
    /// under way or the user declines. The confirm delegate receives the active count in place of
    /// the message box.
    /// </summary>
    internal async Task<bool> QuitViewerAsync(Func<int, bool>? confirm = null)
    {
        if (exitReady || quitting) return false;
        int active = ActiveSessionCount;
        if (active > 0)
        {
            bool confirmed = confirm?.Invoke(active) ??
                MessageBox.Show(this, UiText.F("There are {0} active session windows. Quit ends these connections. Close the Viewer window instead to keep them running.", active), UiText.T("Quit Viewer and disconnect all active sessions?"), MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) is DialogResult.Yes;
            if (!confirmed) return false;
        }
        // quitting stays set while sessions close, so their FormClosing handlers do not prompt.
        // The finally block clears it even if closing fails.
        quitting = true;
        try
        {
            await DisconnectAllSessionsAsync();
            exitReady = true;
            // AllowClose is set before Close() so the tray state sees it when this form's close
            // starts.
            if (trayState is not null) trayState.AllowClose = true;
            Close();
            return true;
        }
        finally { quitting = false; }
    }

    /// <summary>
    /// Closes every session window without waiting for client disposal; the FormClosed handlers
    /// registered in TrackSession do the cleanup.
    /// </summary>
    private void CloseSessionsForExit()
    {
        foreach (var session in activeWindows.Values.ToArray())
        {
            session.Disconnecting = true;
            if (!session.Form.IsDisposed) session.Form.Close();
        }
    }

    private void DisposeLifecycle()
    {
        UiText.LanguageChanged -= RefreshTrayLanguage;
        // exitReady is set first, so the session closes that follow skip their tray rebuilds while
        // the tray objects are being disposed.
        exitReady = true;
        CloseSessionsForExit();
        trayState?.Dispose();
        trayState = null;
        if (tray is not null)
        {
            // The icon is hidden before disposal so it leaves the notification area right away.
            tray.Visible = false;
            tray.Dispose();
            tray = null;
        }
        trayMenu?.Dispose();
        trayMenu = null;
    }
        /// <summary>
        /// Handles a launch request such as a shortcut: restores the window, then opens the
        /// computer whose Id matches ConnectionId, ignoring case, in the requested mode.
        /// </summary>
        internal async void ActivateLaunch(ViewerLaunchRequest request)
        {
            RestoreFromTray();
            if (request.ConnectionId is null || exitReady || quitting) return;
            // A matching computer may be held in pendingManagedComputers after an account change.
            // Requiring sign-in and refreshing can move it back into computers before the lookup
            // below.
            if (pendingManagedComputers.Any(c => string.Equals(c.Id, request.ConnectionId, StringComparison.OrdinalIgnoreCase)))
            {
                if (!await RequireAccount() || !SessionOpeningAllowed) return;
                await RefreshManaged();
            }
            if (!SessionOpeningAllowed) return;
            var computer = computers.FirstOrDefault(c => string.Equals(c.Id, request.ConnectionId, StringComparison.OrdinalIgnoreCase));
            if (computer is not null) { SetMode(request.Mode); await Open(computer); }
            else NativeUi.Error(this, new ArgumentException(UiText.T("The shortcut's connection no longer exists in this address book.")));
        }
    /// <summary>
    /// A computer belongs to the account if it is a cloud connection or carries a managed account
    /// id.
    /// </summary>
    private static bool IsAccountComputer(Computer computer)
        => computer.CloudConnection || !string.IsNullOrEmpty(computer.ManagedAccountId);
    private void InitializeManagedComputers()
    {
        // Refreshes are triggered by the timer, by the first Shown (which also starts the timer)
        // and by every activation. Overlapping triggers are merged by RefreshManaged.
        managedSyncTimer.Tick += (_, _) => RequestManagedRefreshIfSignedIn();
        Shown += (_, _) =>
        {
            managedSyncTimer.Start();
            RequestManagedRefreshIfSignedIn();
        };
        Activated += (_, _) => RequestManagedRefreshIfSignedIn();
    }

    /// <summary>
    /// Starts a managed refresh only when a signed-in session is likely. An error while reading the
    /// stored account counts as not signed in.
    /// </summary>
    private void RequestManagedRefreshIfSignedIn()
    {
        if (managedSyncDisposed || !SessionOpeningAllowed) return;
        if (cloud is null)
        {
            // Avoid loading the cloud workspace merely because the form became
            // active.
            try { if (CloudAccountStore.Load().Session.Length == 0) return; }
            catch (Exception) { return; }
        }
        if (Cloud.SignedIn) RefreshManaged();
    }

    /// <summary>
    /// Runs on the UI thread, re-posting itself when needed. It cancels the running list request
    /// and disconnects all session windows.
    /// </summary>
    private void AccountChanged()
    {
        if (managedSyncDisposed || IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(AccountChanged); return; }
        managedSyncRequest?.Cancel();
        foreach (var window in sessionWindows.ToArray()) _ = DisconnectSessionAsync(window);
        // Account computers are moved into the pending list, replacing any pending entry with the
        // same Id, so they can be restored later by ApplyManagedComputerList.
        foreach (var computer in computers.Where(IsAccountComputer).ToArray())
        {
            availability.Remove(computer);
            pendingManagedComputers.RemoveAll(saved => string.Equals(saved.Id, computer.Id, StringComparison.OrdinalIgnoreCase));
            pendingManagedComputers.Add(computer);
        }
        computers.RemoveAll(IsAccountComputer);
        Save();
        if (cloud?.SignedIn == true) _ = RefreshManaged();
    }

    /// <summary>
    /// Coalesces requests: the flag asks the running loop for one more pass, and every caller gets
    /// the task of that one loop. For example, three calls during one pass cause just one extra
    /// pass.
    /// </summary>
    internal Task RefreshManaged()
    {
        if (managedSyncDisposed || !SessionOpeningAllowed) return Task.CompletedTask;
        managedSyncRequested = true;
        return managedSyncTask ??= RunManagedRefresh();
    }

    private async Task RunManagedRefresh()
    {
        // Yielding makes the method return an incomplete task before its finally runs. Otherwise,
        // a synchronous finish could clear managedSyncTask before ??= stores the finished task,
        // and that stale task would block later refreshes.
        await Task.Yield();
        try
        {
            while (managedSyncRequested && !managedSyncDisposed && SessionOpeningAllowed)
            {
                managedSyncRequested = false;
                CloudWorkspace workspace = Cloud;
                if (!workspace.SignedIn) return;
                // The request token is linked to managedSyncLifetime, so DisposeManagedComputers
                // cancels it, and AccountChanged can cancel it through managedSyncRequest.
                using var request = CancellationTokenSource.CreateLinkedTokenSource(managedSyncLifetime.Token);
                managedSyncRequest = request;
                long revision = workspace.AccountRevision;
                string session = workspace.Account.Session;
                try
                {
                    await workspace.EnsureAccountIdentityAsync(request.Token);
                    if (!SessionOpeningAllowed || managedSyncDisposed || !workspace.SignedIn) continue;
                    // Revision and session are read again after the identity call, because that
                    // call may update them. The check after the list request compares against
                    // these values.
                    revision = workspace.AccountRevision;
                    session = workspace.Account.Session;
                    string accountId = workspace.AccountId;
                    if (accountId.Length == 0) throw new UnauthorizedAccessException("Sign in again to restore your account computers.");
                    var result = await workspace.Api.ListComputersAsync(request.Token);
                    // If anything changed while the list was loading, the result is dropped. The
                    // loop then continues only if another refresh was requested.
                    if (request.IsCancellationRequested || managedSyncDisposed || !SessionOpeningAllowed ||
                        workspace.AccountRevision != revision || workspace.Account.Session != session ||
                        workspace.AccountId != accountId) continue;
                    // The subject was established before the list request and
                    // is repeated by the response; stale or tampered data
                    // cannot replace a different local account identifier.
                    if (!string.Equals(result.Subject, accountId, StringComparison.Ordinal))
                    {
                        throw new UnauthorizedAccessException("The account access update could not be verified.");
                    }
                    ApplyManagedComputerList(accountId, result.Items);
                }
                catch (OperationCanceledException) when (request.IsCancellationRequested)
                {
                }
                catch (Exception)
                {
                    if (!managedSyncDisposed && SessionOpeningAllowed &&
                        workspace.AccountRevision == revision && workspace.Account.Session == session)
                    {
                        foreach (var computer in computers.Where(IsAccountComputer)) availability[computer] = "Cloud status unavailable";
                        status.Text = UiText.T("Cloud status unavailable");
                        UpdateSelection();
                    }
                }
                finally { if (ReferenceEquals(managedSyncRequest, request)) managedSyncRequest = null; }
            }
        }
        finally { managedSyncTask = null; }
    }

    /// <summary>
    /// Validates the whole list before changing anything, so one bad entry rejects the update. For
    /// example, two items sharing a ServerId give a distinct count of 1 against a length of 2. The
    /// thrown exception reaches the generic catch in RunManagedRefresh.
    /// </summary>
    private void ApplyManagedComputerList(string accountId, CloudComputer[]? items)
    {
        if (items is null || items.Any(pc =>
                pc is null || string.IsNullOrWhiteSpace(pc.ServerId) ||
                string.IsNullOrWhiteSpace(pc.GrantId) ||
                pc.Fingerprint.Length != 64 ||
                pc.Fingerprint.Any(ch => !Uri.IsHexDigit(ch)) ||
                pc.Kind is not ("cloud" or "direct")) ||
            items.Select(pc => pc.ServerId).Distinct(StringComparer.Ordinal).Count() != items.Length)
        {
            throw new InvalidDataException("The account access update could not be verified.");
        }
        // The selected Id is kept so the same computer can be selected again after Save.
        string? selectedId = Selected?.Id;
        var current = items.Select(pc => pc.ServerId).ToHashSet(StringComparer.Ordinal);
        // Remove only computers whose account association has actually been
        // verified: either for another account, or for this account but absent
        // from the server's complete list.
        foreach (var removed in computers.Where(c =>
                     IsAccountComputer(c) && (c.ManagedAccountId != accountId ||
                         !current.Contains(c.CloudServerId))).ToArray())
        {
            computers.Remove(removed); availability.Remove(removed);
        }
        // Matching order is: a visible computer of this account with the same server id, then a
        // pending computer of this account or of no account, then, for direct items only, a local
        // non-account computer with the same server and grant ids.
        foreach (var item in items)
        {
            var computer = computers.FirstOrDefault(c => IsAccountComputer(c) && c.ManagedAccountId == accountId &&
                c.CloudServerId == item.ServerId);
            computer ??= pendingManagedComputers.FirstOrDefault(c => c.CloudServerId == item.ServerId &&
                (c.ManagedAccountId == accountId || string.IsNullOrEmpty(c.ManagedAccountId)));
            // A local connection that already had this stable identity may be
            // adopted under the account.
            if (computer is null && item.Kind == "direct")
            {
                computer = computers.FirstOrDefault(c => !IsAccountComputer(c) &&
                    c.CloudServerId == item.ServerId && c.CloudGrantId == item.GrantId);
            }

            // Only the third kind of match counts as adopted, because pending computers are not in
            // computers. An adopted computer keeps its ManagedAccountId, host and port.
            bool adopted = computer is not null && computers.Contains(computer) &&
                            !IsAccountComputer(computer);
            computer ??= new Computer
            {
                Name = item.Name,
                Group = item.Kind == "cloud" ? "Internet" : "Office"
            };
            if (!computers.Contains(computer)) computers.Add(computer);
            // A changed fingerprint deliberately does not update the saved
            // pin.
            bool fingerprintChanged = computer.Fingerprint.Length > 0 &&
                !string.Equals(computer.Fingerprint, item.Fingerprint, StringComparison.OrdinalIgnoreCase);
            computer.CloudServerId = item.ServerId; computer.CloudGrantId = item.GrantId;
            // If a stored fingerprint differs, ignoring case, the old value stays and the status
            // becomes "Identity changed".
            if (!fingerprintChanged) computer.Fingerprint = item.Fingerprint;
            if (!adopted) computer.ManagedAccountId = accountId;
            // A discovered internet link is never completed with the server's
            // claim about its host/port. A personal connection can keep its own
            // local route, but its account identity and pinned grant are adopted.
            computer.CloudConnection = item.Kind == "cloud";
            if (computer.CloudConnection) { computer.Host = "ZALDEREN cloud"; computer.Authentication = "cloud"; }
            // Preserve a same-host local connection's private route/port. A
            // newly discovered account link still receives the server route.
            else if (!adopted)
            {
                computer.Host = item.Host;
                // Ports outside 1 to 65535 are ignored, and the existing port is kept.
                if (item.Port is > 0 and <= 65535) computer.Port = item.Port;
            }
            // The server name only fills a blank local name, so a local rename survives.
            if (string.IsNullOrWhiteSpace(computer.Name)) computer.Name = item.Name;
            availability[computer] = fingerprintChanged ? "Identity changed" :
                                     item.Online ? "Online" : item.Kind == "direct" ? "Saved" : "Offline";
        }
        // Pending entries are dropped once handled: this account's, unowned ones, and any whose Id
        // is visible again. Pending entries of other accounts are kept.
        pendingManagedComputers.RemoveAll(c => c.ManagedAccountId == accountId ||
            string.IsNullOrEmpty(c.ManagedAccountId) || computers.Any(visible => string.Equals(visible.Id, c.Id,
                StringComparison.OrdinalIgnoreCase)));
        Save();
        if (selectedId is not null)
        {
            foreach (ListViewItem row in list.Items)
            {
                if (row.Tag is Computer computer && computer.Id == selectedId)
                {
                    row.Selected = true;
                    row.Focused = true;
                    break;
                }
            }
        }
        UpdateSelection();
    }

    /// <summary>
    /// Idempotent teardown: it stops the timer and cancels both the current request and the
    /// lifetime source, so a running loop ends at its next check.
    /// </summary>
    private void DisposeManagedComputers()
    {
        if (managedSyncDisposed) return;
        managedSyncDisposed = true;
        managedSyncRequested = false;
        managedSyncTimer.Stop();
        managedSyncTimer.Dispose();
        managedSyncRequest?.Cancel();
        managedSyncLifetime.Cancel();
        managedSyncLifetime.Dispose();
        if (cloud is not null) cloud.AccountChanged -= AccountChanged;
    }
/// <summary>
/// Each mode's table row; the tray menu looks up Title by Mode.
/// </summary>
static readonly (string Mode, string Title, string Key, string Description, bool DebugRequired)[] ModeDefinitions =
        {
        ("control", "Control", "control", "Control the remote computer with your mouse and keyboard", true),
        ("view", "View only", "view", "View the remote screen", true),
        ("terminal", "Terminal", "terminal", "Open an encrypted terminal session", true),
        ("files", "File transfer", "files", "Transfer files to or from the remote computer", true),
        ("shutdown", "Power actions", "shutdown", "Shut down, restart, sign out or lock the remote computer", true),
        ("chat", "Text chat", "chat", "Open a text chat session", true),
        ("voice", "Voice chat", "voice", "Open a two-way voice chat session", true),
        ("message", "Send message", "message", "Send a message to the remote user", true)
    };
    /// <summary>
    /// With the default Keys.None, the item has no shortcut.
    /// </summary>
    internal static ToolStripMenuItem CreateMenuItem(string? title, EventHandler action, Keys keys = Keys.None)
    {
        var item = new ToolStripMenuItem(title) { ShortcutKeys = keys };
        item.Click += action;
        return item;
    }
}
