/*
 * Opens a remote session to a saved computer and hands the connected client to a window chosen by
 * the requested mode. The connection goes through a cloud session or directly, and a direct
 * connection may pass through a gateway. The account revision and session token are captured after
 * sign-in and rechecked after each network call and login dialog, so signing out or switching
 * account mid-connect quietly abandons the attempt. The opening flag blocks overlapping attempts,
 * and the finally block disposes the client unless a child window took it.
 */
using VelteTix.Shared;
using VelteTix.Shared.Localization;
using VelteTix.Viewer.Ui;
using QRCoder;

namespace VelteTix.Viewer;

public sealed partial class MainForm : Form
{
    private async Task OpenTarget(Computer computer, QuickVisitForm? visit = null)
    {
        // If RestoreExistingSession reports success, no new connection is made.
        if (SessionOpeningAllowed && RestoreExistingSession(computer)) return;
        // The opening flag stops a second call from starting while an earlier one is still
        // awaiting.
        if (opening || !SessionOpeningAllowed) return;
        opening = true;
        // Quick visits always request "control" and ignore the form's selected mode.
        string requestedMode = visit is not null ? "control" : mode;
        RemoteClient? client = null;
        long accountRevision = -1;
        string accountSession = "";
        try
        {
            if (!await RequireAccount() || !IsCurrentSession(accountRevision, accountSession)) return;
            // This snapshot is what each later IsCurrentSession call compares against.
            accountRevision = Cloud.AccountRevision;
            accountSession = Cloud.Account.Session;
            if (visit is null)
            {
                var licence = await Cloud.Api.LicenceAsync();
                if (!IsCurrentSession(accountRevision, accountSession)) return;
                string plan = licence.State.Plan;
                // && binds tighter than ||. For example, plan "subscribed" with OverLimit true
                // still goes to Account(), and plan "expired" goes there regardless. Quick visits
                // skip this licence check.
                if (plan != "trial" && plan != "subscribed" || licence.State.OverLimit)
                {
                    await Account();
                    return;
                }
            }
            client = new() { Identity = Cloud.Identity, WaitForDesktopOptions = true };
            UseWaitCursor = true;
            status.Text = UiText.F("Connecting to {0}...", computer.Name);
            if (computer.CloudConnection)
            {
                // A visit's own Api is used when present. The cloud session is disposed as soon as
                // ConnectCloudAsync returns.
                await using (CloudSession cloudSession = await (visit?.Api ?? Cloud.Api).OpenSessionAsync(computer.CloudServerId, requestedMode))
                {
                    if (!IsCurrentSession(accountRevision, accountSession)) return;
                    // The comparison ignores case. A mismatch throws, and the catch block shows it
                    // as a connection error.
                    if (!string.Equals(cloudSession.Fingerprint, computer.Fingerprint, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("This computer's identity changed. Revoke it and pair again with its owner.");
                    await client.ConnectCloudAsync(cloudSession, Cloud.Identity, computer, requestedMode);
                }
            }
            else using (var login = new LoginForm(computer))
            {
                // The wait cursor is off while the modal login is open and is turned back on once
                // credentials are in hand.
                UseWaitCursor = false;
                if (login.ShowDialog(this) != DialogResult.OK || !IsCurrentSession(accountRevision, accountSession)) return;
                try
                {
                    CloudComputer registered = await Cloud.Api.RegisterDirectAsync(computer);
                    if (!IsCurrentSession(accountRevision, accountSession)) return;
                    computer.CloudServerId = registered.ServerId;
                    computer.CloudGrantId = registered.GrantId;
                    // The new server and grant ids are persisted only if the computer is in the
                    // saved list. An unsaved computer keeps them for this call only.
                    if (computers.Contains(computer)) Save();
                    CloudSession cloudSession = await Cloud.Api.DirectSessionAsync(computer, requestedMode);
                    if (!IsCurrentSession(accountRevision, accountSession)) return;
                    // This bundles the user's credentials with the cloud permit, this viewer's
                    // public key and the grant id.
                    Login access = new(login.Username, login.Password, requestedMode, 1, computer.Authentication, login.CurrentCredentials, cloudSession.Permit, Cloud.Identity.PublicKey, computer.CloudGrantId, false);
                    UseWaitCursor = true;
                    if (string.IsNullOrWhiteSpace(computer.GatewayHost))
                        await client.ConnectAsync(computer.Host, computer.Port, computer.Fingerprint, access);
                    else
                    {
                        // The gateway is a temporary Computer built from the gateway fields, and a
                        // missing fingerprint becomes an empty string. Its registered ids are
                        // never saved.
                        Computer gateway = new() { Name = "Gateway for " + computer.Name, Host = computer.GatewayHost!, Port = computer.GatewayPort, Fingerprint = computer.GatewayFingerprint ?? "", Username = computer.GatewayUsername!, Authentication = computer.GatewayAuthentication };
                        using var gatewayLogin = new LoginForm(gateway);
                        UseWaitCursor = false;
                        if (gatewayLogin.ShowDialog(this) != DialogResult.OK || !IsCurrentSession(accountRevision, accountSession)) return;
                        try
                        {
                            CloudComputer gatewayRegistered = await Cloud.Api.RegisterDirectAsync(gateway);
                            if (!IsCurrentSession(accountRevision, accountSession)) return;
                            gateway.CloudServerId = gatewayRegistered.ServerId;
                            gateway.CloudGrantId = gatewayRegistered.GrantId;
                            // The gateway session is requested in "redirect" mode, not the
                            // target's mode. ConnectViaAsync receives both logins.
                            CloudSession gatewaySession = await Cloud.Api.DirectSessionAsync(gateway, "redirect");
                            if (!IsCurrentSession(accountRevision, accountSession)) return;
                            UseWaitCursor = true;
                            Login gatewayAccess = new(gatewayLogin.Username, gatewayLogin.Password, "redirect", 1, gateway.Authentication, gatewayLogin.CurrentCredentials, gatewaySession.Permit, Cloud.Identity.PublicKey, gateway.CloudGrantId, false);
                            await client.ConnectViaAsync(computer, access, gateway, gatewayAccess);
                        }
                        finally
                        {
                            // Clearing in finally wipes both dialog passwords even when
                            // registration or the connection throws.
                            gatewayLogin.ClearPassword();
                        }
                    }
                }
                finally
                {
                    login.ClearPassword();
                }
            }
            if (!IsCurrentSession(accountRevision, accountSession)) return;
            Form child;
            // Any mode not listed here, including "control", opens a DesktopForm.
            switch (requestedMode)
            {
                case "files": child = new FileTransferForm(client, computer, true); break;
                case "chat": child = new ChatForm(client, computer, true); break;
                case "terminal": child = new TerminalForm(client, computer, true); break;
                case "shutdown": child = new PowerForm(client, computer, true); break;
                case "message": child = new MessageForm(client, computer, true); break;
                case "voice": child = new VoiceForm(client, computer, true); break;
                default: child = new DesktopForm(client, computer, requestedMode, TrackAuxiliarySession); break;
            }
            // Shutdown and message windows pass false for this flag.
            TrackSession(child, computer.Name, requestedMode, client, requestedMode is not "shutdown" and not "message", computer, true);
            if (visit is not null && child is DesktopForm remote) visit.Attach(remote);
            child.Show();
            // Once shown, the child window owns the client. Nulling it stops the finally block
            // from disposing a live connection.
            client = null;
            AppFiles.Audit($"Viewer connected to {computer.Name} ({requestedMode}).");
            status.Text = UiText.F("Connected to {0}", computer.Name);
        }
        catch (Exception ex)
        {
            // Failures that occur after the account changed are dropped without a message.
            if (IsCurrentSession(accountRevision, accountSession))
            {
                NativeUi.Error(this, ex);
                status.Text = "Connection failed.";
            }
        }
        finally
        {
            // Dispose errors are swallowed so the cursor and opening flag still get reset.
            if (client is not null) { try { await client.DisposeAsync(); } catch { } }
            // The form may be closing by the time the connection attempt ends.
            if (!IsDisposed && !Disposing) UseWaitCursor = false;
            opening = false;
        }
    }

}
