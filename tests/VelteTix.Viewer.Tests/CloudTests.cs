using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelteTix.Viewer.Tests;

/// <summary>The cloud jobs through the account, pairing and Quick Support forms and the main window, against the stand-ins.</summary>
public class CloudTests : IClassFixture<TestHome>
{
    /// <summary>A cloud stand-in; the Viewer's data folder emptied and its cloud address set to the stand-in.</summary>
    internal static StandIn StartCloud(out string url)
    {
        TestHome.Fresh();
        var cloud = StandIn.Start("cloud", "--port", "0");
        Environment.SetEnvironmentVariable("VELTETIX_CLOUD_URL", url = cloud.WaitFor(@"listening on (http://\S+)"));
        return cloud;
    }

    static StandIn StartServer(string url, params string[] options) =>
        StandIn.Start(["server", "--port", "0", "--user", "ann", "--password", "pw1", "--cloud", url, "--name", "Lab PC", .. options]);

    internal static void Admin(string url, string path, object body)
    {
        using var http = new HttpClient();
        // Task.Run keeps the blocking Result off the UI thread's context. Admin is called from
        // inside UiThread.Run, where blocking on that context could deadlock.
        using var answer = Task.Run(() => http.PostAsync(url + path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"))).Result;
        Assert.True(answer.IsSuccessStatusCode, path);
    }

    /// <summary>The sign-in code the stand-in "e-mailed", other than those already used ("c1|c2").</summary>
    internal static string Code(StandIn cloud, string email, string used = "-") => cloud.WaitFor($"code for {Regex.Escape(email)}: (?!{used})(\\d{{6}})");

    internal static async Task<CloudWorkspace> SignedIn(StandIn cloud, string email)
    {
        var workspace = new CloudWorkspace();
        var activation = await workspace.Api.RequestActivationAsync(email);
        // Code blocks until the log line appears, so it waits on a pool thread while the UI thread
        // stays free.
        var result = await workspace.Api.VerifyActivationAsync(activation.Challenge, await Task.Run(() => Code(cloud, email)));
        workspace.SaveAccount(email, result.Session, result.Subject);
        return workspace;
    }

    /// <summary>
    /// The method is looked up by the runtime types of args, so no argument may be null.
    /// </summary>
    internal static Task Call(object owner, string name, params object[] args) =>
        (Task)owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(a => a.GetType()).ToArray(), null)!.Invoke(owner, args)!;
    static bool IsBox(Form form) => form.GetType().Name.Contains("MessageBox");

    /// <summary>Keeps message box texts and presses the button (default: Yes where asked, else OK); other dialogs go to dialog.</summary>
    internal static List<string> Boxes(string? button = null, Func<Form, bool>? dialog = null)
    {
        var texts = new List<string>();
        UiThread.Answer = form => IsBox(form)
            ? Record(UiThread.Said(form)) && Press(form, button ?? (All(form).OfType<Button>().Any(b => b.Text.Replace("&", "") == "Yes") ? "Yes" : "OK"))
            : dialog?.Invoke(form) ?? false;
        bool Record(string text) { lock (texts) texts.Add(text); return true; }
        return texts;
    }

    /// <summary>
    /// Six-digit code from a base32 secret: 30-second counter shifted by step windows, HMAC-SHA1,
    /// and dynamic truncation.
    /// </summary>
    static string Totp(string secret, int step)
    {
        var key = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (char c in secret)
        {
            // Each character adds 5 bits, so 32 characters give 160 bits, which is 20 key bytes.
            buffer = buffer << 5 | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c);
            // Once 8 or more bits are pending, the top 8 become a byte and the rest stay in the
            // buffer.
            if ((bits += 5) >= 8) key.Add((byte)(buffer >> (bits -= 8)));
        }
        byte[] counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30 + step);
        // The counter must be big-endian; this reverse assumes a little-endian machine.
        Array.Reverse(counter);
        byte[] hash = new HMACSHA1(key.ToArray()).ComputeHash(counter);
        // The low four bits of the last byte pick an offset from 0 to 15, so at + 3 stays within
        // the 20-byte hash.
        int at = hash[19] & 15;
        // The top bit is masked to keep the value non-negative; it is then reduced mod 1 000 000
        // and zero-padded, so 42 becomes "000042".
        return (((hash[at] & 0x7f) << 24 | hash[at + 1] << 16 | hash[at + 2] << 8 | hash[at + 3]) % 1_000_000).ToString("D6");
    }

    static async Task Click(CloudAccountForm form, string button, int tab = 0)
    {
        form.Controls.OfType<TabControl>().Single().SelectedIndex = tab;
        Field<Button>(form, button).PerformClick();
        // The form's busy flag clears only when the request is done, so the next step sees its
        // result.
        await UiThread.Until(() => !Field<bool>(form, "busy"));
    }

    static string Said(CloudAccountForm form, string label = "message") => Field<Label>(form, label).Text;
    static List<Computer> Book(MainForm main) => Field<List<Computer>>(main, "computers");
    static string State(MainForm main, Computer computer) => Field<Dictionary<Computer, string>>(main, "availability")[computer];

    [Fact]
    public void EmailCodeSignInRefusesAWrongOrEmptyCode()
    {
        using var cloud = StartCloud(out _);
        var boxes = Boxes();
        UiThread.Run(async () =>
        {
            using var workspace = new CloudWorkspace();
            using var form = new CloudAccountForm(workspace);
            form.Show();
            Field<TextBox>(form, "email").Text = "ann@example.com";
            await Click(form, "send");
            string code = await Task.Run(() => Code(cloud, "ann@example.com"));
            // The wrong code is chosen to differ from the real one. Only the empty and wrong codes
            // raise boxes.
            foreach (string typed in new[] { "", code == "000000" ? "111111" : "000000", code })
            {
                Field<TextBox>(form, "code").Text = typed;
                await Click(form, "verify");
            }
            Assert.True(Guid.TryParse(workspace.AccountId, out _));
            Assert.Equal(workspace.Account, CloudAccountStore.Load());
        }, 90);
        Assert.Equal(["Enter the six-digit email code.", "The code is wrong or has expired."], boxes);
    }

    [Fact]
    public void TwoFactorSetupWithTheQrCodeThenAuthenticatorAndRecoveryCodes()
    {
        using var cloud = StartCloud(out string url);
        Admin(url, "admin/mfa", new { email = "bo@example.com" });
        // used starts as "-" and grows as "-|c1|c2"; the lookahead in Code skips codes already
        // taken from the log.
        string secret = "", used = "-";
        string[] recovery = [];
        int round = 0;
        var boxes = Boxes(dialog: form =>
        {
            if (form is CloudMfaForm mfa)
            {
                var fields = All(mfa).OfType<TextBox>().ToArray();
                // The secret is read only in the round that shows the QR image; later rounds reuse
                // it.
                if (fields.FirstOrDefault(f => f.ReadOnly) is { } key && All(mfa).OfType<PictureBox>().Single().Image is not null) secret = key.Text;
                // Round 0 uses the current window's code and round 1 the next window's, so no code
                // is used twice; round 2 signs in with a recovery code.
                fields.Single(f => !f.ReadOnly).Text = round < 2 ? Totp(secret, round) : recovery[0];
                return Press(mfa, "Verify");
            }
            if (form is not CloudRecoveryCodesForm codes) return false;
            // Recovery codes are taken from the box shown after setup, and ticking the check box
            // allows Continue.
            recovery = All(codes).OfType<TextBox>().Single().Lines;
            All(codes).OfType<CheckBox>().Single().Checked = true;
            return Press(codes, "Continue");
        });
        UiThread.Run(async () =>
        {
            using var workspace = new CloudWorkspace();
            using var form = new CloudAccountForm(workspace);
            form.Show();
            for (round = 0; round < 3; round++)
            {
                Field<TextBox>(form, "email").Text = "bo@example.com";
                await Click(form, "send");
                string code = await Task.Run(() => Code(cloud, "bo@example.com", used));
                Field<TextBox>(form, "code").Text = code;
                used += "|" + code;
                await Click(form, "verify");
                Assert.True(workspace.SignedIn);
                await Click(form, "signOut");
            }
        }, 120);
        Assert.Equal(10, recovery.Length);
        Assert.Empty(boxes);
    }

    [Fact]
    public void RefreshPlansBillingRevokeAndSignOutWhileTheServiceIsDown()
    {
        var cloud = StartCloud(out string url);
        var boxes = Boxes();
        UiThread.Run(async () =>
        {
            using var workspace = await SignedIn(cloud, "cy@example.com");
            using var form = new CloudAccountForm(workspace);
            form.Show();
            // The form refreshes the account on opening, and the plan stays inactive until the
            // admin call below.
            await UiThread.Until(() => Said(form).StartsWith("Account refreshed"));
            Assert.Contains("Access status: inactive", Said(form, "planStatus"));
            Admin(url, "admin/plan", new { email = "cy@example.com", plan = "subscribed", tier = "unlimited" });
            await workspace.Api.RegisterDirectAsync(new Computer { Name = "Desk", Host = "10.0.0.5", Port = 4899, Fingerprint = new string('A', 64) });
            await Click(form, "refresh");
            Assert.Contains("unlimited computers; paid until", Said(form, "planStatus"));
            Assert.Contains("Managed computers: 1 / unlimited", Said(form, "planStatus"));
            var managed = Field<ListView>(form, "managed");
            Assert.Equal(["Desk", "LAN / VPN", "Saved"], managed.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Take(3).Select(c => c.Text));
            await Click(form, "buy", 1);
            await Click(form, "portal", 1);
            Field<ListBox>(form, "plans").SelectedIndex = 0;
            await Click(form, "change", 1);
            Assert.Equal("Your plan changes to pcs5 at renewal.", Said(form));
            await Click(form, "cancelChange", 1);
            Assert.Equal("Scheduled change removed. Your current plan keeps renewing.", Said(form));

            managed.Items[0].Selected = true;
            await Click(form, "remove", 2);
            Assert.Empty(managed.Items);
            Assert.Contains("Managed computers: 0 / unlimited", Said(form, "planStatus"));
            // The service is stopped first, so sign-out must clear the local session without
            // reaching it.
            cloud.Dispose();
            await Click(form, "signOut");
            Assert.Equal(("", false), (CloudAccountStore.Load().Session, workspace.SignedIn));
        }, 90);
        cloud.WaitFor("POST /billing/checkout 200");
        cloud.WaitFor("POST /billing/portal 200");
        Assert.DoesNotContain(boxes, text => text.Contains("untrusted"));
        // Moving down from unlimited to pcs5 shows nothing due now.
        Assert.Contains(boxes, text => text.StartsWith("Change from unlimited computers to 5 computers?") && text.Contains("Due now: US$0.00"));
        Assert.Contains(boxes, text => text.StartsWith("Cancel your scheduled plan change?"));
        Assert.Contains(boxes, text => text.StartsWith("Revoke access to “Desk”?"));
    }

    [Fact]
    public void PairByShareCodeSyncScanConnectThroughTheRelayAndRefuseAChangedIdentity()
    {
        using var cloud = StartCloud(out string url);
        var server = StartServer(url);
        string share = server.WaitFor(@"share code: (\w{5}-\w{5})"), token = server.WaitFor(@"cloud token: (\S+)");
        Admin(url, "admin/plan", new { email = "ed@example.com", plan = "trial" });
        // "ABCDE-1234" has only nine characters and must be refused before the real share code is
        // tried.
        var codes = new Queue<string>(["ABCDE-1234", share]);
        List<string> boxes = [];
        boxes = Boxes(dialog: form =>
        {
            // A pair dialog is filled only once the previous attempt's box has been counted and no
            // box is still open, so each code gets its own round.
            if (form is not CloudPairForm pair || boxes.Count != 2 - codes.Count || Application.OpenForms.Cast<Form>().Any(IsBox)) return false;
            All(pair).OfType<TextBox>().First().Text = codes.Dequeue();
            // BeginInvoke lets this handler return before the request starts.
            pair.BeginInvoke(new Action(() => Press(pair, "Request access")));
            return codes.Count == 0;
        });
        // Approves the claim from a pool thread as soon as the cloud logs it, while PairComputer
        // is still waiting.
        var approve = Task.Run(() => Admin(url, "admin/approve", new { id = cloud.WaitFor(@"claim (\w+) from ed@example\.com") }));
        UiThread.Run(async () =>
        {
            (await SignedIn(cloud, "ed@example.com")).Dispose();
            using var main = new MainForm(null, "control") { ConfirmSessionClose = _ => true };
            main.Show();
            await Call(main, "PairComputer");
            var pc = Book(main).Single(c => c.CloudConnection);
            Assert.Equal(("Lab PC", "Online"), (pc.Name, State(main, pc)));
            string pin = pc.Fingerprint;
            Assert.Equal(server.WaitFor("fingerprint: (\\w{64})"), pin, ignoreCase: true);

            await Call(main, "Open", pc);
            var desktop = Application.OpenForms.OfType<DesktopForm>().Single();
            await Task.Run(() => server.WaitFor(@"login .*\(control, cloud\): accepted"));
            desktop.Close();
            server.Dispose();
            // Gives the cloud time to see the server go before the scan.
            await Task.Delay(500);
            await Call(main, "Scan");
            Assert.Equal("Offline", State(main, pc));

            // The same token with a new server process gives another fingerprint. The saved pin
            // must stay and Open must refuse.
            using var again = StartServer(url, "--cloud-token", token);
            await Task.Run(() => again.WaitFor("cloud: online"));
            await main.RefreshManaged();
            Assert.Equal(("Identity changed", pin), (State(main, pc), pc.Fingerprint));
            await Call(main, "Open", pc);
            Assert.True(desktop.IsDisposed);
            Assert.Empty(Application.OpenForms.OfType<DesktopForm>());

            Field<CloudWorkspace>(main, "cloud").SignOut();
            // Signing out drops the cloud entry later, so Until waits for it.
            await UiThread.Until(() => !Book(main).Contains(pc));
        }, 120);
        approve.Wait();
        Assert.Equal(["Enter the complete ten-character share code shown by ZALDEREN Server.",
            "This computer's identity changed. Revoke it and pair again with its owner."], boxes);
    }

    [Fact]
    public void CancelAPendingShareCodeRequest()
    {
        using var cloud = StartCloud(out string url);
        using var server = StartServer(url);
        string share = server.WaitFor(@"share code: (\w{5}-\w{5})");
        Admin(url, "admin/plan", new { email = "fa@example.com", plan = "trial" });
        UiThread.Run(async () =>
        {
            using var workspace = await SignedIn(cloud, "fa@example.com");
            using var pair = new CloudPairForm(workspace);
            pair.Show();
            All(pair).OfType<TextBox>().First().Text = share;
            Press(pair, "Request access");
            string id = await Task.Run(() => cloud.WaitFor(@"claim (\w+) from"));
            // Cancel is pressed only once the form holds the claim id, so there is a request to
            // withdraw.
            await UiThread.Until(() => Field<string>(pair, "pendingRequest") == id);
            Press(pair, "Cancel");
            await UiThread.Until(() => pair.IsDisposed);
            Assert.Equal("cancelled", (await workspace.Api.ClaimStatusAsync(id)).Status);
        }, 90);
    }

    [Fact]
    public void QuickSupportVisitFromCodeToReceipt()
    {
        using var cloud = StartCloud(out string url);
        using var server = StartServer(url);
        string support = server.WaitFor(@"support code: ([\w-]+)");
        Boxes();
        UiThread.Run(async () =>
        {
            (await SignedIn(cloud, "hu@example.com")).Dispose();
            using var main = new MainForm(null, "control") { ConfirmSessionClose = _ => true };
            main.Show();
            await Call(main, "OpenQuickSupport");
            var visit = Application.OpenForms.OfType<QuickVisitForm>().Single();
            // A code one character short and a code whose last character is changed to G are
            // refused before the real code is claimed.
            foreach (string code in new[] { support[1..], support[..^1] + "G", support })
            {
                All(visit).OfType<TextBox>().Single().Text = code;
                Press(visit, "Claim support code");
                if (code != support) Assert.Equal("Enter the 12-character code from the customer’s app.", Field<Label>(visit, "description").Text);
            }
            Admin(url, "admin/approve", new { id = await Task.Run(() => cloud.WaitFor(@"visit (\w+) from hu@example\.com")) });
            await UiThread.Until(() => Application.OpenForms.OfType<DesktopForm>().Any(), 30);
            var desktop = Application.OpenForms.OfType<DesktopForm>().Single();
            await UiThread.Until(() => Field<ToolStripStatusLabel>(desktop, "supportCharge").Text.Contains("฿65.00   ·   ฿65/min"));
            Press(visit, "End visit");
            await UiThread.Until(() => Field<Label>(visit, "description").Text.StartsWith("Visit finished"));
            Assert.True(Field<Button>(visit, "receipt").Visible && desktop.IsDisposed);
            visit.Close();
        }, 120);
        // After the visit, the server logs the cloud login and the cloud logs the finished visit
        // with its charge.
        server.WaitFor(@"login .*\(control, cloud\): accepted");
        cloud.WaitFor(@"visit \w+ finished: ฿65\.00");
    }
}
