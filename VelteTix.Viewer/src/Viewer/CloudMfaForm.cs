/*
 * Runs the cloud account's second-factor sign-in, recovery-code display and share-code pairing
 * dialogs. The two-factor dialog either checks the setup key against the QR link and shows both,
 * or just asks for a code. It then sends the code with the challenge and exposes the verified
 * result through Result on an OK close. The recovery-code dialog refuses user closing until a
 * checkbox confirms the codes were saved. The pairing dialog claims a share code, polls its status
 * until it leaves "pending" or five minutes pass, and coordinates cancellation between the
 * request, the Cancel button and window closing through shared flags.
 */
using QRCoder;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using VelteTix.Shared.Localization;

namespace VelteTix.Viewer;

sealed class CloudMfaForm : Form
{
    readonly CloudApi api;
    readonly CloudActivationResult challenge;
    readonly TextBox code;
    readonly Label message;
    readonly Button verify;
    /// <summary>
    /// Cancelled when the form starts closing, so an in-flight verification request stops; disposed
    /// together with the form.
    /// </summary>
    readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Stops a second verification from starting while one is still awaited, for example when Enter
    /// is pressed twice.
    /// </summary>
    bool busy;
    public CloudActivationResult? Result { get; private set; }

    internal CloudMfaForm(CloudApi api, CloudActivationResult challenge)
    {
        this.api = api; this.challenge = challenge;
        var setup = challenge.MfaSetupRequired;
        // Setup mode needs the 646-pixel-tall window to fit the QR code and key box; plain
        // verification fits in 304.
        NativeUi.Setup(this, setup ? "Set up two-factor authentication" : "Two-factor authentication", 630, setup ? 646 : 304, true);
        Controls.Add(NativeUi.Label(setup
            ? "1. Open Google Authenticator, Microsoft Authenticator or another authenticator app.\n2. Add an account and scan this QR code, or enter the setup key.\n3. Enter the six-digit code shown by your authenticator app."
            : "Enter the six-digit code from your authenticator app.\nIf you lost your phone, enter one unused recovery code instead.", 20, 20, 587, setup ? 90 : 70));
        // In setup mode, code entry sits below the setup key box at 426; otherwise it follows the
        // instruction label directly.
        var top = setup ? 474 : 103;
        if (setup)
        {
            // Throws before any QR image is drawn, so the constructor fails instead of showing a
            // code that disagrees with the key.
            ValidateProvisioning(challenge);
            using var data = QRCodeGenerator.GenerateQrCode(challenge.OtpauthUri, QRCodeGenerator.ECCLevel.M);
            using var png = new PngByteQRCode(data);
            // GetGraphic(5) yields PNG bytes at five pixels per module; the PictureBox zooms them
            // to 260 by 260.
            using var stream = new MemoryStream(png.GetGraphic(5));
            using var rendered = Image.FromStream(stream);
            // The image is copied into a new Bitmap because an Image loaded from a stream depends
            // on that stream, which the using declarations dispose when the constructor ends.
            var picture = new PictureBox { Left = 185, Top = 120, Width = 260, Height = 260, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, Image = new Bitmap(rendered), AccessibleName = UiText.T("Authenticator setup QR code") };
            Controls.Add(picture);
            Controls.Add(NativeUi.Label("Setup key (keep private):", 20, 394, 587, 28));
            var key = new TextBox { Left = 20, Top = 426, Width = 587, ReadOnly = true, Text = challenge.Secret, AccessibleName = UiText.T("Private authenticator setup key") };
            UiText.KeepLeftToRight(key);
            Controls.Add(key);
            // Wipes the shown secret and frees the copied bitmap once the form is disposed.
            Disposed += (_, _) => { key.Clear(); picture.Image?.Dispose(); };
        }
        Controls.Add(NativeUi.Label(setup ? "Authenticator code:" : "Authenticator or recovery code:", 20, top, 587, 26));
        // MaxLength 64 matches the longest recovery code the recovery-code dialog accepts.
        code = new TextBox { Left = 20, Top = top + 30, Width = 276, MaxLength = 64, AccessibleName = UiText.T("Two-factor code"), AutoCompleteMode = AutoCompleteMode.None };
        UiText.KeepLeftToRight(code);
        message = NativeUi.Label("", 20, top + 70, 587, 48);
        verify = NativeUi.Button("Verify", 380, top + 125, 108, async (_, _) => await VerifyAsync());
        var cancel = NativeUi.Button("Cancel", 500, top + 125, 108, (_, _) => Close());
        Controls.AddRange([code, message, verify, cancel]); AcceptButton = verify; CancelButton = cancel;
        Shown += (_, _) => code.Focus();
        // Cancelling here makes a pending VerifyAsync end in the filtered
        // OperationCanceledException handler, silently.
        FormClosing += (_, _) => closing.Cancel();
        Disposed += (_, _) => { code.Clear(); closing.Dispose(); };
    }

    /// <summary>
    /// The secret must be 32 to 128 characters of A–Z and 2–7, and the URI must be absolute with
    /// scheme otpauth and host totp, at most 2048 characters. Its query must hold secret=&lt;that
    /// exact secret&gt;. For "?issuer=X&amp;secret=ABC…", the parts are "?issuer=X" and
    /// "secret=ABC…". TrimStart('?') lets the secret also be the first parameter.
    /// </summary>
    internal static void ValidateProvisioning(CloudActivationResult value)
    {
        if (value.Secret.Length is < 32 or > 128 ||
            value.Secret.Any(c => c is not (>= 'A' and <= 'Z' or >= '2' and <= '7')) ||
            !Uri.TryCreate(value.OtpauthUri, UriKind.Absolute, out var uri) ||
            uri.Scheme != "otpauth" || uri.Host != "totp" ||
            value.OtpauthUri.Length > 2048)
            throw new InvalidDataException("The account service returned invalid authenticator setup details.");
        if (!Uri.UnescapeDataString(uri.Query).Split('&').Any(part =>
                part.TrimStart('?') == "secret=" + value.Secret))
            throw new InvalidDataException("The authenticator QR code does not match its setup key.");
    }

    async Task VerifyAsync()
    {
        // Trim drops spaces around a pasted code.
        if (busy) return; var value = code.Text.Trim();
        // Only setup mode demands exactly six ASCII digits; otherwise the text is sent as typed so
        // recovery codes can pass.
        if (challenge.MfaSetupRequired && (value.Length != 6 || !value.All(char.IsAsciiDigit)))
        { message.Text = UiText.T("Enter the six-digit authenticator code."); return; }
        // Input stays disabled while the request is awaited; the finally block re-enables it.
        busy = true; verify.Enabled = code.Enabled = false;
        try
        {
            var result = await api.VerifyMfaAsync(challenge.MfaChallenge!, value, closing.Token);
            // If the form closed while awaiting, the result is dropped and Result stays null.
            if (IsDisposed || closing.IsCancellationRequested) return;
            Result = result; DialogResult = DialogResult.OK; Close();
        }
        catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // The service's error text is shown through localization, and the field is cleared for
            // the next attempt.
            if (!IsDisposed) { message.Text = UiText.T(ex.Message); code.Clear(); }
        }
        finally { busy = false; if (!IsDisposed) { verify.Enabled = code.Enabled = true; code.Focus(); } }
    }
}

sealed class CloudRecoveryCodesForm : Form
{
    /// <summary>
    /// Accepts 5 to 20 codes, each 12 to 64 ASCII letters, digits or hyphens; anything else throws
    /// before the window is built.
    /// </summary>
    internal CloudRecoveryCodesForm(string[] codes)
    {
        if (codes.Length is < 5 or > 20 || codes.Any(c => c.Length is < 12 or > 64 || c.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '-')))
            throw new InvalidDataException("The account service returned invalid recovery codes.");
        // With no title-bar close button and the FormClosing check, Continue is the only way the
        // user can leave.
        NativeUi.Setup(this, "Save your recovery codes", 622, 456, true); ControlBox = false;
        Controls.Add(NativeUi.Label("Save these recovery codes somewhere private, away from this PC.\nEach code works once if you lose access to your authenticator app.\nThese codes are shown only now. Never send them to support.", 20, 20, 580, 84));
        var text = new TextBox { Left = 20, Top = 117, Width = 580, Height = 212, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = string.Join(Environment.NewLine, codes), AccessibleName = UiText.T("Private one-time recovery codes") };
        UiText.KeepLeftToRight(text);
        var saved = new CheckBox { Left = 20, Top = 345, Width = 580, Height = 36, Text = "I saved my recovery codes in a safe place." };
        // Continue starts disabled and follows the checkbox state.
        var done = NativeUi.Button("Continue", 470, 399, 130, (_, _) => { DialogResult = DialogResult.OK; Close(); }); done.Enabled = false;
        saved.CheckedChanged += (_, _) => done.Enabled = saved.Checked;
        Controls.AddRange([text, saved, done]); AcceptButton = done;
        // Only user-initiated closing is blocked; closes for other reasons, such as system
        // shutdown, go through.
        FormClosing += (_, e) => { if (!saved.Checked && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
        // Wipes the displayed codes on disposal.
        Disposed += (_, _) => text.Clear();
    }
}

sealed class CloudPairForm : Form
{
    readonly CloudWorkspace cloud;
    readonly TextBox code, name;
    readonly Label message;
    readonly Button pair;
    readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Request id from the claim; empty until ClaimAsync answers, which tells CancelPairing whether
    /// there is anything to withdraw yet.
    /// </summary>
    string pendingRequest = "";
    /// <summary>
    /// running marks Pair in progress, cancelPending is set once on the first cancel, and completed
    /// marks an approval, after which closing needs no withdrawal.
    /// </summary>
    bool running, cancelPending, completed;
    public CloudClaim? Approval { get; private set; }
    /// <summary>
    /// Trimmed name; it may be empty because the name is optional.
    /// </summary>
    public string ComputerName => name.Text.Trim();

    public CloudPairForm(CloudWorkspace cloud)
    {
        this.cloud = cloud;
        code = new() { Left = 22, Top = 92, Width = 238, MaxLength = 20, CharacterCasing = CharacterCasing.Upper };
        name = new() { Left = 22, Top = 155, Width = 482, MaxLength = 80 };
        message = new() { Left = 22, Top = 203, Width = 482, Height = 96 };
        NativeUi.Setup(this, "Add computer by share code", 528, 358, true);
        Controls.AddRange([
            NativeUi.Label("1. On the remote PC, open ZALDEREN Server → Internet access.\n2. Choose Create share code and enter that temporary code here.", 22, 18, 482, 48),
            NativeUi.Label("Temporary share code", 22, 70, 482, 22), code,
            NativeUi.Label("Computer name in your address book (optional)", 22, 132, 482, 22), name, message]);
        pair = NativeUi.Button("Request access", 250, 313, 140, async (_, _) => await Pair());
        var cancel = NativeUi.Button("Cancel", 402, 313, 102, async (_, _) => await CancelPairing());
        Controls.AddRange([pair, cancel]); AcceptButton = pair; CancelButton = cancel;
        message.Text = "3. The person at the remote PC approves your account.\n\nAfter approval, this computer stays saved until access is revoked. The temporary code will no longer be needed.";
        // While an unapproved request runs, closing is refused and turned into a cancellation.
        // Pair's finally block then closes the form once the request has been withdrawn.
        FormClosing += async (_, e) =>
        {
            if (running && !completed)
            {
                e.Cancel = true;
                await CancelPairing();
            }
            else closing.Cancel();
        };
    }

    async Task Pair()
    {
        if (running) return;
        // Spaces and hyphens are removed, so "AB12-CD34 EF" becomes "AB12CD34EF", which passes as
        // ten hex digits.
        var value = code.Text.Replace(" ", "").Replace("-", "");
        if (value.Length != 10 || !value.All(Uri.IsHexDigit)) { NativeUi.Error(this, new ArgumentException("Enter the complete ten-character share code shown by ZALDEREN Server.")); return; }
        running = true; code.Enabled = name.Enabled = pair.Enabled = false; UseWaitCursor = true;
        try
        {
            var claim = await cloud.Api.ClaimAsync(value, name.Text.Trim(), closing.Token);
            pendingRequest = claim.RequestId;
            // If Cancel was pressed before the claim answered, CancelPairing returned early for
            // lack of an id. The withdrawal is sent now, and the finally block closes the form.
            if (cancelPending) { await CancelKnownRequest(); return; }
            message.Text = UiText.F("Waiting for the person at the remote PC to approve {0}.\n\nKeep this window open. No remote access starts before approval.", cloud.Account.Email);
            // Linked to closing, so polling stops on window close or after five minutes, whichever
            // comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            // Polls every 1.5 seconds; any status other than "pending" ends the loop.
            while (claim.Status == "pending")
            {
                await Task.Delay(1500, timeout.Token);
                claim = await cloud.Api.ClaimStatusAsync(pendingRequest, timeout.Token);
            }
            if (claim.Status != "approved") throw new InvalidOperationException("Access was not approved. Create a new share code on the remote PC and try again.");
            // completed is set before DialogResult so FormClosing lets the form close instead of
            // starting a cancellation.
            Approval = claim; completed = true; DialogResult = DialogResult.OK;
        }
        catch (OperationCanceledException)
        {
            // Cancellation without the closing token set means the five-minute limit ran out.
            if (!IsDisposed && !closing.IsCancellationRequested)
                message.Text = "The request expired. Create a new share code on the remote PC.";
        }
        catch (Exception ex)
        {
            if (!IsDisposed && !closing.IsCancellationRequested)
            { message.Text = UiText.T(ex.Message); NativeUi.Error(this, ex); }
        }
        finally
        {
            running = false;
            // Finishes a cancellation that was deferred while Pair was running.
            if (cancelPending && !IsDisposed) { closing.Cancel(); DialogResult = DialogResult.Cancel; Close(); }
            if (!IsDisposed) { UseWaitCursor = false; code.Enabled = name.Enabled = pair.Enabled = true; }
        }
    }

    /// <summary>
    /// When the claim id is not known yet, this only sets the flag and leaves the withdrawal to
    /// Pair. Otherwise it withdraws the request and closes the form itself if Pair is not running.
    /// If Pair is running, cancelling the closing token stops its polling and Pair's finally block
    /// closes the form.
    /// </summary>
    async Task CancelPairing()
    {
        if (cancelPending) return;
        cancelPending = true;
        message.Text = "Cancelling the pending request...";
        if (running && pendingRequest.Length == 0)
            return;
        await CancelKnownRequest();
        if (!running)
        {
            closing.Cancel();
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    /// <summary>
    /// Best-effort withdrawal limited to 8 seconds; I/O, access and cancellation errors are
    /// ignored. The closing token is always cancelled afterwards, so any polling stops.
    /// </summary>
    async Task CancelKnownRequest()
    {
        try
        {
            if (!completed && pendingRequest.Length > 0)
            {
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                await cloud.Api.PostAsync<JsonElement>("computers/claim-cancel", new { requestId = pendingRequest }, limit.Token);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException) { }
        finally { closing.Cancel(); }
    }
}
