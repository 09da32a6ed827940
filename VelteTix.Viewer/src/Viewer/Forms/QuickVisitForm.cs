/*
 * Lets a supporter claim a customer's one-time support code, then follows the resulting visit
 * through the requested, approved, paused, active and finished states. The action button first
 * posts the code to the claim endpoint. A timer then polls the status endpoint and calls the
 * supplied connect callback once the visit is approved. Attach records the desktop window that
 * belongs to the visit, so that closing it can end the visit through Finish. RefreshVisit redraws
 * the text and buttons after every server reply. Every action is guarded by busy flags and by a
 * check that the workspace still holds the account revision and session captured at construction.
 */
using System.Diagnostics;
using System.Windows.Forms;
using VelteTix.Shared.Localization;
namespace VelteTix.Viewer;

sealed class QuickVisitForm : Form {
    internal CloudApi Api { get; }
    private readonly CloudWorkspace workspace;
    private readonly long revision;
    private readonly string session;
    private readonly Func<Computer, QuickVisitForm, Task> connect;
    /// <summary>
    /// The 18-character limit leaves room for spaces or hyphens around the 12 hex digits that the
    /// claim requires; the separators are stripped before validation.
    /// </summary>
    private readonly TextBox code = new() { Width = 245, MaxLength = 18, CharacterCasing = CharacterCasing.Upper };
    private readonly Label description = new() { AutoSize = true, MaximumSize = new(440, 0), Margin = new(2, 10, 2, 10) };
    private readonly Button action = new() { Text = "Claim support code", AutoSize = true };
    private readonly Button end = new() { Text = "End visit", AutoSize = true, Visible = false };
    private readonly Button receipt = new() { Text = "Open invoice", AutoSize = true, Visible = false };
    /// <summary>
    /// Started only after a successful claim, and stopped when the visit finishes or the form
    /// closes.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1800 };
    /// <summary>
    /// Cancelled in FormClosed so that outstanding claim, status and end requests stop with the
    /// form.
    /// </summary>
    private readonly CancellationTokenSource life = new();
    private SupportVisit? visit;
    private DesktopForm? desktop;
    /// <summary>
    /// polling prevents overlapping ticks, attempting blocks concurrent connects, attempted limits
    /// the automatic connect on approval to once, replacing marks a reconnect so the old desktop
    /// closing does not end the visit, and closeReady lets FormClosing pass through.
    /// </summary>
    private bool polling, attempting, attempted, ending, replacing, closeReady;
    /// <summary>
    /// Signing out, switching accounts or changing the session makes this false, and most handlers
    /// then do nothing.
    /// </summary>
    private bool SameAccount => workspace.SignedIn && workspace.AccountRevision == revision && workspace.Account.Session == session;
    internal bool MayConnect => !IsDisposed && !Disposing && !ending && SameAccount && visit is { Finished: false };
    internal QuickVisitForm(CloudWorkspace workspace, Func<Computer, QuickVisitForm, Task> connect) {
        this.workspace = workspace;
        this.connect = connect;
        revision = workspace.AccountRevision;
        session = workspace.Account.Session;
        Api = new(workspace.Identity, session);
        NativeUi.Setup(this, "ZALDEREN Quick Support", 485, 265, true);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new(18) };
        panel.Controls.Add(new Label { Text = "Customer’s one-time support code", AutoSize = true });
        panel.Controls.Add(code);
        panel.Controls.Add(description);
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.Add(action);
        buttons.Controls.Add(end);
        buttons.Controls.Add(receipt);
        panel.Controls.Add(buttons);
        Controls.Add(panel);
        description.Text = "The customer approves your account before Full Control begins. Support costs ฿65 per minute.";
        AcceptButton = action;
        // The button has three roles depending on the visit: claiming a code when there is none,
        // closing once it is finished, and otherwise opening or reconnecting the desktop.
        action.Click += async (_, _) => {
            if (attempting || ending || !SameAccount) return;
            if (visit is null) {
                // For example, "AB12-CD34 EF56" compacts to "AB12CD34EF56": it has 12 characters,
                // all hex, so it is accepted.
                var compact = code.Text.Replace(" ", "").Replace("-", "").Trim();
                if (compact.Length != 12 || !compact.All(Uri.IsHexDigit)) {
                    description.Text = "Enter the 12-character code from the customer’s app.";
                    return;
                }
                action.Enabled = false;
                try {
                    visit = await Api.PostAsync<SupportVisit>("quick-support/claim", new { code = compact.ToUpperInvariant() }, life.Token);
                    code.Clear();
                    code.Enabled = false;
                    RefreshVisit();
                    timer.Start();
                } catch (Exception ex) { if (!IsDisposed) description.Text = ex.Message; }
                finally { if (!IsDisposed) action.Enabled = true; }
            } else if (visit.Finished) Close();
            else if (MayConnect) await Connect();
        };
        receipt.Click += (_, _) => { try { if (visit is not null) Process.Start(new ProcessStartInfo(visit.Receipt.AbsoluteUri) { UseShellExecute = true }); } catch (Exception ex) { description.Text = ex.Message; } };
        end.Click += async (_, _) => await Finish();
        timer.Tick += async (_, _) => await Poll();
        // While an unfinished visit belongs to the current account, closing is cancelled and the
        // user is asked to end the visit first. After a successful end, closeReady makes the
        // second Close pass straight through. Windows shutdown and Task Manager closes are never
        // blocked.
        FormClosing += async (_, e) => {
            if (closeReady || visit is null || visit.Finished || !SameAccount || e.CloseReason is CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing) return;
            e.Cancel = true;
            if (ending || MessageBox.Show(this, "End this support visit and finalize the amount?", "Quick Support", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            await Finish();
            if (visit.Finished) {
                closeReady = true;
                Close();
            }
        };
        // The token is cancelled before Api and life are disposed, so pending requests stop rather
        // than run against a disposed client.
        FormClosed += (_, _) => { timer.Stop(); timer.Dispose(); life.Cancel(); Api.Dispose(); life.Dispose(); };
    }
    private async Task Poll() {
        if (polling || ending || visit is null || IsDisposed) return;
        if (!SameAccount) { closeReady = true; Close(); return; }
        polling = true;
        try {
            var latest = await Api.PostAsync<SupportVisit>("quick-support/status", new { visit = visit.Id }, life.Token);
            // The reply is discarded if the account changed, the form is closing, an end is in
            // progress, or the visit already finished meanwhile.
            if (!MayConnect) return;
            visit = latest;
            RefreshVisit();
            // Only the first approval seen triggers an automatic connect; after that, connecting
            // is left to the button.
            if (visit.State == "approved" && !attempted) await Connect();
        } catch (Exception ex) { if (!IsDisposed && !ending) description.Text = ex.Message; }
        finally { polling = false; }
    }
    private async Task Connect() {
        if (!MayConnect || attempting || visit is null || visit.State is not ("approved" or "paused" or "active")) return;
        attempting = attempted = true;
        action.Enabled = false;
        // Reconnecting a paused visit replaces the desktop, so the old window's FormClosed must
        // not end the visit.
        replacing = visit.State == "paused";
        try {
            var computer = new Computer {
                Name = $"{visit.Name} · Quick Support", Host = "ZALDEREN cloud", Authentication = "cloud",
                CloudConnection = true, CloudServerId = visit.ServerId, CloudGrantId = visit.Id, Fingerprint = visit.Fingerprint
            };
            // Awaited so that the finally block resets the flags only after the callback
            // completes; an exception from the callback is not caught here.
            await connect(computer, this);
        } finally {
            attempting = replacing = false;
            if (!IsDisposed) RefreshVisit();
        }
    }
    /// <summary>
    /// Only the most recently attached window counts: ReferenceEquals makes an older window's close
    /// do nothing. Closing the current window ends the visit unless a reconnect is replacing it.
    /// </summary>
    internal void Attach(DesktopForm window) {
        desktop = window;
        RefreshVisit();
        window.FormClosed += async (_, _) => {
            if (!ReferenceEquals(desktop, window)) return;
            desktop = null;
            if (!replacing && MayConnect) await Finish();
        };
    }
    /// <summary>
    /// On failure visit keeps its previous value and the error is shown, so the user can try ending
    /// it again.
    /// </summary>
    private async Task Finish() {
        if (ending || visit is null || visit.Finished || !SameAccount) return;
        ending = true;
        action.Enabled = end.Enabled = false;
        try {
            visit = await Api.PostAsync<SupportVisit>("quick-support/end", new { visit = visit.Id }, life.Token);
            RefreshVisit();
        } catch (Exception ex) { if (!IsDisposed) description.Text = ex.Message; }
        finally { ending = false; if (!IsDisposed) end.Enabled = action.Enabled = true; }
    }
    private void RefreshVisit() {
        if (visit is null || IsDisposed) return;
        var v = visit;
        // The same line is shown in this form and sent to the desktop window as its charge
        // display.
        var total = $"{v.Duration}   ·   {v.Total}   ·   ฿65/min";
        description.Text = v.State switch {
            "requested" => "Waiting for the customer to approve your account. Billing has not started.",
            "approved" => "Customer approved. Opening the remote desktop…",
            "paused" => "Connection lost. Billing paused. Reconnect to resume this visit.",
            "active" => $"Connected   ·   {total}",
            _ => $"Visit finished   ·   {total}"
        };
        if (desktop is { IsDisposed: false }) desktop.SetVisitCharge(total);
        // While the request is still awaiting approval there is nothing to open, so the action
        // button is hidden.
        action.Visible = v.State != "requested";
        action.Enabled = !attempting && !ending;
        action.Text = v.Finished ? "Close" : v.State == "paused" ? "Reconnect" : "Open desktop";
        end.Visible = !v.Finished;
        receipt.Visible = v.Finished;
        if (v.Finished) {
            timer.Stop();
            // A finished visit tears down its desktop window and stops polling.
            if (desktop is { IsDisposed: false }) desktop.Dispose();
        }
    }
}
