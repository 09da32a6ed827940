/*
 * Signs a user in to the cloud account with an emailed six-digit code, shows the current trial or
 * subscription, starts billing flows, and lists and revokes managed computers. Every button
 * handler goes through Run, which lets one operation run at a time, disables the buttons, reports
 * errors in the message label and then re-enables buttons according to cloud.SignedIn. Sign-in
 * takes two steps: Send code stores a challenge in activation, and Sign in consumes it, passing
 * through MFA and recovery-code dialogs when the server asks, before saving the session to the
 * CloudWorkspace. The closing token is passed to each API call and is cancelled when the form
 * closes.
 */
namespace VelteTix.Viewer;
using System.Text.Json;
using VelteTix.Shared.Localization;

/// <summary>Minimal native account client for passwordless email-code sign-in, subscriptions and managed computers.</summary>
internal sealed class CloudAccountForm : Form
{
    /// <summary>
    /// Set to true after sign-in, sign-out, plan change, scheduled-change removal or revocation;
    /// Buy and Portal leave it unchanged.
    /// </summary>
    public bool Changed { get; private set; }
    /// <summary>
    /// Raised after CompleteSignIn saves the session and after SignOut clears it.
    /// </summary>
    public event Action? SessionChanged;
    readonly CloudWorkspace cloud;
    readonly TextBox email = new() { Left = 18, Top = 45, Width = 376 };
    /// <summary>
    /// MaxLength 6 matches the length check in CompleteSignIn, although pasted text with spaces is
    /// trimmed there first.
    /// </summary>
    readonly TextBox code = new() { Left = 18, Top = 111, Width = 164, MaxLength = 6 };
    readonly Label accountStatus = new() { Left = 18, Top = 197, Width = 530, Height = 118 };
    readonly Label planStatus = new() { Left = 16, Top = 16, Width = 533, Height = 65 };
    readonly ListBox plans = new() { Left = 16, Top = 88, Width = 534, Height = 108 };
    readonly ListView managed = new()
    {
        Left = 16, Top = 17, Width = 534, Height = 243,
        View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false
    };
    readonly Button send;
    readonly Button verify;
    readonly Button refresh;
    readonly Button buy;
    readonly Button change;
    readonly Button cancelChange;
    readonly Button portal;
    readonly Button remove;
    readonly Button signOut;
    readonly Label message = new() { Left = 14, Top = 426, Width = 547, Height = 48 };
    /// <summary>
    /// Cancelled by FormClosing; Run ignores an OperationCanceledException only when this token is
    /// the one that was cancelled.
    /// </summary>
    readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Challenge returned by Send code. It stays null until a code is requested, and it is cleared
    /// once verification returns or on sign-out, so each successful verify needs a fresh Send code.
    /// </summary>
    CloudActivation? activation;
    /// <summary>
    /// Email captured when the code was sent, so later edits to the text box do not change which
    /// address SaveAccount records.
    /// </summary>
    string requestedEmail = "";
    /// <summary>
    /// Guard used by Run; RenderAccountState also reads it, so buttons stay disabled while an
    /// operation is in progress.
    /// </summary>
    bool busy;
    /// <summary>
    /// Last licence state from RefreshAccount; null makes RenderPlanState ask the user to choose
    /// Refresh.
    /// </summary>
    CloudLicenceState? latestLicence;

    public CloudAccountForm(CloudWorkspace cloud)
    {
        this.cloud = cloud;
        NativeUi.Setup(this, "VelteTix — Account and subscription", 584, 521, true);
        var tabs = new TabControl { Left = 12, Top = 12, Width = 560, Height = 403 };
        var account = new TabPage("Account");
        var plansTab = new TabPage("Plans");
        var inventory = new TabPage("Managed computers");
        tabs.TabPages.AddRange([account, plansTab, inventory]);
        account.Controls.AddRange([
            NativeUi.Label("1. Enter your email address", 18, 18, 514, 22), email,
            NativeUi.Label("2. Enter the six-digit code sent to your email", 18, 84, 514, 22), code,
            accountStatus
        ]);
        // Trims the email before sending, and the same trimmed value is later saved with the
        // session.
        send = NativeUi.Button("Send code", 408, 43, 126, async (_, _) => await Run(async () =>
        {
            requestedEmail = email.Text.Trim();
            activation = await cloud.Api.RequestActivationAsync(requestedEmail, closing.Token);
            message.Text = "Check your email, then enter the six-digit code. It expires shortly.";
            code.Focus();
        }));
        verify = NativeUi.Button("Sign in", 198, 109, 125, async (_, _) => await Run(CompleteSignIn));
        signOut = NativeUi.Button("Sign out", 18, 326, 125, async (_, _) => await Run(SignOut));
        account.Controls.AddRange([send, verify, signOut]);

        // The item order is what SelectedIndex passes to CloudPlanQuote.Tier in Buy and
        // ChangePlan, so reordering these strings changes which tier is requested.
        foreach (var choice in new[]
                 {
                     "5 computers — US$29.95 / year", "10 computers — US$39.95 / year",
                     "20 computers — US$49.95 / year", "Unlimited computers — US$99.99 / year"
                 })
            plans.Items.Add(choice);
        // Preselecting index 0 means SelectedIndex is never -1 when Buy or ChangePlan run.
        plans.SelectedIndex = 0;
        UiText.BindItems(plans);
        buy = NativeUi.Button("Subscribe...", 16, 214, 126, async (_, _) => await Run(Buy));
        change = NativeUi.Button("Change plan...", 154, 214, 154, async (_, _) => await Run(ChangePlan));
        portal = NativeUi.Button("Manage billing...", 320, 214, 230, async (_, _) => await Run(Portal));
        cancelChange = NativeUi.Button("Cancel scheduled change...", 16, 252, 258,
            async (_, _) => await Run(CancelScheduledChange));
        plansTab.Controls.AddRange([
            planStatus, plans, buy, change, cancelChange, portal,
            NativeUi.Label("30-day trial: up to 3 computers. No payment card required.\n" +
                "Annual subscriptions renew until cancelled. Change plan shows a quote first;\n" +
                "Manage billing opens Stripe for payment methods, invoices and cancellation.\n" +
                "Remove a scheduled change before cancelling renewal in Manage billing.", 16, 300, 532, 65)]);

        managed.Columns.Add("Computer", 205);
        managed.Columns.Add("Connection", 105);
        managed.Columns.Add("Status", 95);
        managed.Columns.Add("Added", 100);
        remove = NativeUi.Button("Revoke selected...", 16, 276, 184, async (_, _) => await Run(RevokeSelected));
        inventory.Controls.AddRange([managed, remove,
            NativeUi.Label("Saved access survives restarts and connection changes. Revoke a computer\n" +
                           "here or from its Server settings when access is no longer needed.", 16, 323, 534, 50)]);

        refresh = NativeUi.Button("Refresh", 14, 480, 100, async (_, _) => await Run(RefreshAccount));
        var close = NativeUi.Button("Close", 472, 480, 100, (_, _) => Close());
        Controls.AddRange([tabs, message, refresh, close]);
        CancelButton = close;
        // Prefills the address from the saved account so a returning user only needs to press Send
        // code.
        email.Text = cloud.Account.Email;
        // Renders once before the form is shown so that, when signed out, the billing and revoke
        // buttons start disabled.
        RenderAccountState();
        Shown += async (_, _) =>
        {
            // Refreshes only when signed in, because RefreshAccount throws through RequireSignIn
            // otherwise.
            if (cloud.SignedIn) await Run(RefreshAccount);
        };
        FormClosing += (_, _) => closing.Cancel();
        UiText.LanguageChanged += RefreshLanguage;
        // LanguageChanged is a static event, so unsubscribing on Disposed stops it from calling
        // back into a disposed form.
        Disposed += (_, _) => UiText.LanguageChanged -= RefreshLanguage;
    }

    async Task CompleteSignIn()
    {
        // Order of checks: a challenge must exist, then the code must be exactly six ASCII digits,
        // e.g. "12345" or "12a456" is rejected before any network call.
        if (activation is null) throw new InvalidOperationException("Choose Send code first.");
        var supplied = code.Text.Trim();
        if (supplied.Length != 6 || !supplied.All(char.IsAsciiDigit))
            throw new ArgumentException("Enter the six-digit email code.");
        var result = await cloud.Api.VerifyActivationAsync(activation.Challenge, supplied, closing.Token);
        code.Clear();
        activation = null;
        // The form may have closed during the await; stopping here avoids showing dialogs on a
        // closing form.
        if (IsDisposed || closing.IsCancellationRequested) return;
        // When MFA is required, the dialog's result replaces the first result, and cancelling it
        // leaves the user signed out.
        if (result.MfaRequired)
        {
            using var mfa = new CloudMfaForm(cloud.Api, result);
            if (mfa.ShowDialog(this) != DialogResult.OK || mfa.Result is null)
            {
                message.Text = UiText.T("Sign-in cancelled. Start again with your email when you are ready.");
                return;
            }
            result = mfa.Result;
        }
        // Recovery codes must be acknowledged with OK; otherwise the method returns without saving
        // the session.
        if (result.RecoveryCodes is { Length: > 0 } recovery)
        {
            using var recoveryForm = new CloudRecoveryCodesForm(recovery);
            if (recoveryForm.ShowDialog(this) != DialogResult.OK) return;
        }
        // The session is saved only after any MFA and recovery steps, and SessionChanged fires
        // after it is saved.
        cloud.SaveAccount(requestedEmail, result.Session, result.Subject);
        SessionChanged?.Invoke();
        Changed = true;
        RenderAccountState();
        await RefreshAccount();
        message.Text = UiText.T("Signed in securely. Your account computers are available on every Viewer.");
    }

    void RequireSignIn()
    {
        if (!cloud.SignedIn) throw new InvalidOperationException("Sign in on the Account tab first.");
    }

    void RenderAccountState()
    {
        var signed = cloud.SignedIn;
        accountStatus.Text = signed
            ? UiText.F("Signed in as {0}\n\nYour account stores your managed computers. The share code is only needed once for each new computer; it does not become a permanent password.", cloud.Account.Email)
            : "Sign in to start or restore your 30-day trial.\n\nInstall Server on the remote PC, create its temporary share code, then choose File → Add by share code in Viewer. The person at the remote PC approves access once.";
        RenderPlanState();
        // Run's finally block resets these buttons after the work finishes, because busy is still
        // true while this runs inside an operation.
        signOut.Enabled = signed && !busy;
        buy.Enabled = change.Enabled = cancelChange.Enabled = portal.Enabled = remove.Enabled
            = signed && !busy;
    }

    void RenderPlanState()
    {
        if (!cloud.SignedIn)
        {
            planStatus.Text = UiText.T("Sign in on the Account tab to start your 30-day trial for up to 3 computers."); return;
        }
        if (latestLicence is null)
        {
            planStatus.Text = UiText.T("Choose Refresh to check your trial or subscription."); return;
        }
        var state = latestLicence;
        // A PcLimit of 0 means unlimited; with ActivePcs 4 and PcLimit 5 the text reads "Managed
        // computers: 4 / 5".
        var limit = state.PcLimit == 0 ? UiText.T("unlimited") : state.PcLimit.ToString();
        // Only "trial" and "subscribed" get date lines; any other plan string is shown through
        // UiText.T as an access status.
        var subscriptionText = state.Plan == "trial"
            ? UiText.F("30-day trial ends {0}", LocalDate(state.TrialEndsAt))
            : state.Plan == "subscribed"
                ? UiText.F("Annual subscription: {0}; paid until {1}", CloudPlanQuote.DisplayName(state.Tier), LocalDate(state.PaidUntil))
                : UiText.F("Access status: {0}", UiText.T(state.Plan));
        planStatus.Text = subscriptionText + UiText.F("\nManaged computers: {0} / {1}", state.ActivePcs, limit) +
                          (state.OverLimit ? UiText.T(" — revoke computers or select a larger plan.") : "");
    }

    void RefreshLanguage()
    {
        if (IsDisposed || Disposing) return;
        // LanguageChanged may be raised off the UI thread, so the call is re-posted to the form's
        // thread before any control is touched.
        if (InvokeRequired)
        {
            BeginInvoke(RefreshLanguage); return;
        }
        RenderAccountState();
        foreach (ListViewItem row in managed.Items)
        {
            // Each row's Tag holds its CloudComputer, so the columns can be rebuilt in the new
            // language without another API call; the texts mirror RefreshAccount.
            if (row.Tag is not CloudComputer computer) continue;
            row.SubItems[1].Text = UiText.T(computer.Kind == "cloud" ? "Internet" : "LAN / VPN");
            row.SubItems[2].Text = UiText.T(computer.Online ? "Online" : computer.Kind == "direct" ? "Saved" : "Offline");
            row.SubItems[3].Text = LocalDate(computer.PairedAt);
        }
    }

    static string LocalDate(long value)
        => value > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(value).ToLocalTime().ToString("g") : "—";

    async Task Buy()
    {
        RequireSignIn();
        var tier = CloudPlanQuote.Tier(plans.SelectedIndex);
        var page = await cloud.Api.PostAsync<JsonElement>("billing/checkout", new { tier }, closing.Token);
        // The checkout response is handed to OpenBilling; Changed is not set because the licence
        // updates only after payment, which Refresh picks up.
        CloudWorkspace.OpenBilling(page);
        message.Text = "Complete payment securely in your browser, then choose Refresh. Access updates after payment is confirmed.";
    }

    async Task ChangePlan()
    {
        RequireSignIn();
        var targetTier = CloudPlanQuote.Tier(plans.SelectedIndex);
        // The preview response is parsed with the current UTC time in milliseconds, which the
        // quote's expiry is later compared against.
        var quote = CloudPlanQuote.Parse(await cloud.Api.PostAsync<JsonElement>(
            "billing/change-preview", new { tier = targetTier }, closing.Token), targetTier,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // No is the default button, so pressing Enter does not confirm a billing change.
        if (IsDisposed || UiText.Message(this, quote.Confirmation, "Confirm subscription change",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // Expiry is checked after the dialog because the user may wait at the confirmation past
        // the quote's lifetime.
        if (quote.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            throw new InvalidOperationException("This quote expired. Choose Change plan again.");
        var result = await cloud.Api.PostAsync<JsonElement>(
            "billing/change", new { quoteId = quote.QuoteId, confirm = true }, closing.Token);
        // A browser page opens only when the response carries a non-empty "url" string, e.g. when
        // further payment is requested.
        if (result.TryGetProperty("url", out var url) && url.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(url.GetString()))
            CloudWorkspace.OpenBilling(result);
        Changed = true;
        await RefreshAccount();
        // A server "message" string takes priority over the local fallback text.
        message.Text = result.TryGetProperty("message", out var resultMessage) && resultMessage.ValueKind == JsonValueKind.String
            ? UiText.T(resultMessage.GetString() ?? "")
            : UiText.T("Plan change submitted. Refresh after completing any payment requested by Stripe.");
    }

    async Task RefreshAccount()
    {
        RequireSignIn();
        var license = await cloud.Api.LicenceAsync(closing.Token);
        // Each await can outlive the form, so disposal is checked before touching controls.
        if (IsDisposed) return;
        // The plan state is rendered before the computer list is fetched, so it still updates if
        // the list request fails.
        latestLicence = license.State;
        RenderPlanState();
        var computers = await cloud.Api.ListComputersAsync(closing.Token);
        if (IsDisposed) return;
        // The list is rebuilt from scratch on every refresh rather than merged.
        managed.Items.Clear();
        foreach (var computer in computers.Items)
        {
            var row = new ListViewItem(computer.Name) { Tag = computer };
            row.SubItems.AddRange([UiText.T(computer.Kind == "cloud" ? "Internet" : "LAN / VPN"), UiText.T(computer.Online ? "Online" : computer.Kind == "direct" ? "Saved" : "Offline"), LocalDate(computer.PairedAt)]);
            managed.Items.Add(row);
        }
        message.Text = "Account refreshed. A computer keeps its place in your limit while it is offline.";
    }

    async Task RevokeSelected()
    {
        RequireSignIn();
        // Returns silently unless exactly one row with a CloudComputer tag is selected.
        if (managed.SelectedItems.Count != 1 || managed.SelectedItems[0].Tag is not CloudComputer computer) return;
        var confirm = UiText.Message(this,
            UiText.F("Revoke access to “{0}”?\n\nActive sessions will close. This frees its place in your computer limit. A new share code and host approval will be needed to add it again.", computer.Name), "Revoke managed computer", MessageBoxButtons.YesNo,
            MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
        if (confirm != DialogResult.Yes) return;
        // The revoke request sends the grant id, and the refresh afterwards shows the updated
        // count and list.
        await cloud.Api.PostAsync<JsonElement>("computers/revoke", new { grantId = computer.GrantId }, closing.Token);
        Changed = true;
        await RefreshAccount();
    }

    async Task CancelScheduledChange()
    {
        RequireSignIn();
        var confirm = UiText.Message(this,
            "Cancel your scheduled plan change?\n\nYour current plan will keep renewing at its existing annual price. This removes the pending plan change; it does not cancel your subscription.\n\nTo stop annual renewal, use Manage billing after removing the scheduled change.",
            "Cancel scheduled plan change", MessageBoxButtons.YesNo,
            MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (confirm != DialogResult.Yes) return;
        var result = await cloud.Api.PostAsync<JsonElement>(
            "billing/cancel-scheduled-change", new { confirm = true }, closing.Token);
        Changed = true;
        await RefreshAccount();
        // The server message is preferred, as in ChangePlan.
        message.Text = result.TryGetProperty("message", out var resultMessage) && resultMessage.ValueKind == JsonValueKind.String
            ? UiText.T(resultMessage.GetString() ?? "")
            : UiText.T("Scheduled change removed. Use Manage billing to cancel annual renewal.");
    }

    async Task SignOut()
    {
        try
        {
            // The logout call is attempted only when a session exists. IO, access and cancellation
            // failures are ignored, and any other exception reaches Run after the finally block
            // has cleared local state.
            if (cloud.SignedIn)
                await cloud.Api.PostAsync<JsonElement>("auth/logout", new { }, closing.Token);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // Remove credentials locally even when the account API is temporarily unavailable.
        }
        finally
        {
            latestLicence = null;
            cloud.SignOut();
            SessionChanged?.Invoke();
            activation = null;
            requestedEmail = "";
            code.Clear();
            Changed = true;
        }
        // Sign-out can run while the form is being disposed, so controls are only touched while it
        // is alive.
        if (IsDisposed) return;
        managed.Items.Clear();
        RenderAccountState();
        message.Text = "Signed out on this Viewer. Your trial dates and saved enrolments remain on your account.";
    }

    async Task Portal()
    {
        RequireSignIn();
        // The portal response is opened the same way as checkout; nothing local changes until the
        // next refresh.
        var page = await cloud.Api.PostAsync<JsonElement>("billing/portal", new { }, closing.Token);
        CloudWorkspace.OpenBilling(page);
    }

    async Task Run(Func<Task> work)
    {
        // A second click while an operation is running is ignored rather than queued.
        if (busy) return;
        busy = true;
        UseWaitCursor = true;
        foreach (var button in new[] { send, verify, refresh, buy, change, cancelChange, portal, remove, signOut })
            button.Enabled = false;
        try { await work(); }
        catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (!IsDisposed)
            {
                message.Text = UiText.T(ex.Message);
                NativeUi.Error(this, ex);
            }
        }
        finally
        {
            // busy is cleared even if the form is disposed, but controls are only updated while it
            // still exists.
            busy = false;
            if (!IsDisposed)
            {
                UseWaitCursor = false;
                // Send, Sign in and Refresh are always re-enabled; the remaining buttons follow
                // whether a session now exists.
                send.Enabled = verify.Enabled = refresh.Enabled = true;
                signOut.Enabled = cloud.SignedIn;
                buy.Enabled = change.Enabled = cancelChange.Enabled = portal.Enabled = remove.Enabled = cloud.SignedIn;
            }
        }
    }
}
