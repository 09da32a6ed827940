using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace VelteTix.Viewer.Tests;

/// <summary>
/// Runs the "amt" StandIn on two free loopback ports with user admin and password PW. It keeps the
/// certificate fingerprint the process prints, so the tests can pin the firmware certificate.
/// </summary>
public sealed class AmtStandIn : IDisposable
{
    internal readonly int Port = FreePort(), KvmPort = FreePort();
    internal readonly StandIn Device;
    internal readonly string Fingerprint;

    public AmtStandIn()
    {
        Device = StandIn.Start("amt", "--port", Port.ToString(), "--kvm-port", KvmPort.ToString(), "--user", "admin", "--password", "PW");
        Fingerprint = Device.WaitFor("certificate SHA-256: ([0-9a-f]{64})");
        Device.WaitFor("AMT listening");
    }

    /// <summary>
    /// Port 0 lets the OS choose a free port. The listener is stopped again so the StandIn can bind
    /// that port.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }

    public void Dispose() => Device.Dispose();
}

public sealed class AmtTests(AmtStandIn amt) : IClassFixture<AmtStandIn>
{
    private sealed record Window(AmtForm Form, Computer Computer, List<Form> Sessions, TextBox[] Boxes, Label Status);

    /// <summary>
    /// Opens an AmtForm aimed at the StandIn. Session windows it opens are collected in Sessions,
    /// and Status is the form's last Label.
    /// </summary>
    private Window Open(string password = "PW")
    {
        var computer = new Computer { Name = "vPro", Host = "127.0.0.1", AmtHost = "127.0.0.1", AmtPort = amt.Port, AmtKvmPort = amt.KvmPort, AmtUsername = "admin", AmtFingerprint = amt.Fingerprint };
        var sessions = new List<Form>();
        var form = new AmtForm(computer, () => { }, (session, _, _) => sessions.Add(session));
        form.Show();
        var boxes = form.Controls.OfType<TextBox>().ToArray();
        // Index 4 is the password box; the index follows the order in which AmtForm adds its text
        // boxes.
        boxes[4].Text = password;
        return new(form, computer, sessions, boxes, form.Controls.OfType<Label>().Last());
    }

    /// <summary>Waits off the UI thread for the firmware's line, so that the Viewer's awaits can go on.</summary>
    private Task Printed(string pattern) => Task.Run(() => amt.Device.WaitFor(pattern));

    [Fact]
    public void WakeAndOpenAmtRefuseWhileTheLicenceGateOrTheCloudRefuses()
    {
        // Wake-on-LAN first refuses a five-byte MAC. With a valid MAC and an active plan, both
        // Wake-on-LAN and Intel AMT are refused by the licence gate, and with the cloud stopped
        // AMT still opens no window.
        var cloud = CloudTests.StartCloud(out string url);
        string pin = new('e', 64);
        AddressBook.Save([new Computer { Name = "vPro", Host = "127.0.0.1", Fingerprint = pin }]);
        UiThread.Run(async () =>
        {
            (await CloudTests.SignedIn(cloud, "amt@example.com")).Dispose();
            CloudTests.Admin(url, "admin/plan", new { email = "amt@example.com", plan = "subscribed", tier = "pcs5" });
            // Counting AmtForms beforehand lets the test prove no new one opened, whatever windows
            // earlier tests left.
            int amtWindows = Application.OpenForms.OfType<AmtForm>().Count();
            using var main = new MainForm(null, "control");
            main.Show();
            var said = CloudTests.Boxes("OK");
            var list = All(main).OfType<ListView>().First();
            var computerMenu = main.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "&Computer").DropDownItems.OfType<ToolStripItem>().ToArray();
            async Task Choose(string item, int answers, string mac = "00-11-22-33-44-55")
            {
                list.SelectedItems.Clear();
                var entry = list.Items.Cast<ListViewItem>().First(i => i.Tag is Computer { Name: "vPro" });
                ((Computer)entry.Tag).Mac = mac;
                entry.Selected = true;
                computerMenu.First(i => i.Text.Replace("&", "") == item).PerformClick();
                // answers is the running total, so each menu choice must end in exactly one more
                // message box.
                await UiThread.Until(() => said.Count == answers);
            }
            await Choose("Wake-on-LAN", 1, "00-11-22-33-44");
            Assert.Equal("Set a valid MAC address in Connection Properties first.", said[0]);
            await Choose("Wake-on-LAN", 2);
            await Choose("Intel AMT...", 3);
            // Wake-on-LAN and Intel AMT both give this same refusal text.
            Assert.Equal(["The hardware licence permit is not signed by VelteTix."], said.Skip(1).Distinct());
            cloud.Dispose();
            await Choose("Intel AMT...", 4);
            Assert.Equal(amtWindows, Application.OpenForms.OfType<AmtForm>().Count());
            main.Close();
        });
    }

    [Fact]
    public void SaveSettingsKeepsValidSettingsAndRefusesABadHostPortOrFingerprint() => UiThread.Run(() =>
    {
        var window = Open();
        var errors = CloudTests.Boxes("OK");
        // Boxes 0, 1, 2 and 5 are host, port, KVM port and fingerprint. Each bad value is restored
        // before the next press, so each press yields one refusal.
        foreach (var (box, bad) in new[] { (0, "bad host!"), (1, "70000"), (2, "0"), (5, "12:34") })
        {
            string good = window.Boxes[box].Text;
            window.Boxes[box].Text = bad;
            Press(window.Form, "Save settings");
            window.Boxes[box].Text = good;
        }
        Assert.Equal(["Enter valid firmware host and ports.", "Enter valid firmware host and ports.", "Enter valid firmware host and ports.",
            "Enter the firmware's complete SHA-256 certificate fingerprint."], errors);
        // The fingerprint is typed as 32 colon-separated pairs, such as "ab:cd:…". It is saved
        // without colons, as the assertion below checks.
        window.Boxes[5].Text = string.Join(":", Enumerable.Range(0, 32).Select(i => amt.Fingerprint.Substring(i * 2, 2)));
        window.Boxes[2].Text = "16995";
        Press(window.Form, "Save settings");
        Assert.Equal("Firmware settings saved. The password is not stored.", window.Status.Text);
        Assert.Equal((amt.Fingerprint, 16995), (window.Computer.AmtFingerprint, window.Computer.AmtKvmPort));
        window.Form.Close();
        return true;
    });

    [Fact]
    public void PowerCommandsAreConfirmedThenCarriedOutByTheFirmware() => UiThread.Run(async () =>
    {
        var window = Open();
        string initial = window.Status.Text;
        // Answering No must leave the status untouched: one box is asked and no command is sent.
        var asked = CloudTests.Boxes("No");
        Press(window.Form, "Power off");
        Assert.Equal((1, initial), (asked.Count, window.Status.Text));
        CloudTests.Boxes("Yes");
        Assert.Equal("The firmware accepted the power operation.", await Power("Power off", "done, power state 8"));
        Assert.StartsWith("The firmware refused RequestPowerStateChange", await Power("Reset", "refused"));
        window.Form.Close();

        async Task<string> Power(string button, string outcome)
        {
            // Clearing the status makes Until wait for this command's result rather than the
            // previous one.
            window.Status.Text = "";
            Press(window.Form, button);
            await UiThread.Until(() => window.Status.Text.Length > 0);
            // The StandIn's log proves the firmware received the request, not only that the form
            // reported it.
            await Printed("power state change \\d+ -> " + outcome);
            return window.Status.Text;
        }
    });

    [Fact]
    public void BiosNextBootSetsTheFirmwareBootSettings() => UiThread.Run(async () =>
    {
        var window = Open();
        Press(window.Form, "BIOS next boot");
        await UiThread.Until(() => window.Status.Text.StartsWith("BIOS setup selected"));
        await Printed("boot settings: BIOSSetup=true UseIDER=false");
        await Printed("boot configuration role 1");
        window.Form.Close();
    });

    [Fact]
    public void InformationShowsWhatTheFirmwareReports() => UiThread.Run(async () =>
    {
        var window = Open();
        var shown = CloudTests.Boxes("OK");
        Press(window.Form, "Information");
        await UiThread.Until(() => shown.Count == 1);
        Assert.Contains("Manufacturer: VelteTix AMT stand-in", shown[0]);
        Assert.Matches("PowerState: (2|8)", shown[0]);
        window.Form.Close();
    });

    [Fact]
    public async Task AManagementConnectionThatDroppedIsOpenedAgain()
    {
        // After one good call the private stream is disposed. The next call fails, and the one
        // after must open a new connection.
        using var management = new AmtManagement("127.0.0.1", amt.Port, amt.Fingerprint, "admin", "PW");
        await management.InformationAsync();
        Field<Stream>(management, "stream").Dispose();
        await Assert.ThrowsAnyAsync<Exception>(() => management.InformationAsync());
        Assert.Contains("Manufacturer: VelteTix AMT stand-in", await management.InformationAsync());
    }

    [Fact]
    public void OpenKvmShowsTheFirmwareScreenAndCarriesPointerAndKeys() => UiThread.Run(async () =>
    {
        var window = Open();
        Press(window.Form, "Open KVM");
        var kvm = Assert.IsType<AmtKvmForm>(Assert.Single(window.Sessions));
        var canvas = All(kvm).OfType<ScreenCanvas>().Single();
        await UiThread.Until(() => canvas.Frame is not null);
        Assert.Equal(new Size(480, 300), canvas.Frame!.Size);
        // The mouse and key handlers are protected on Control, so they are invoked by reflection.
        void Raise(string handler, EventArgs args) => typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(canvas, [args]);
        Raise("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, canvas.Width / 2, canvas.Height / 2, 0));
        await Printed("KVM pointer \\d+,\\d+ buttons 1");
        // (240, 150) is the centre of the 480×300 frame, matching the click at the canvas centre.
        await UiThread.Until(() => canvas.Frame.GetPixel(240, 150).ToArgb() == Color.Red.ToArgb());
        // 'a' arrives through KeyPress as keysym 0x61. Waiting for "up" checks that the release is
        // sent as well.
        Raise("OnKeyPress", new KeyPressEventArgs('a'));
        await Printed("KVM key 0x61 up");
        Raise("OnKeyDown", new KeyEventArgs(Keys.Enter));
        await Printed("KVM key 0xff0d down");
        // With Ctrl held, KeyPress brings '\x03'; the firmware must receive the letter c (0x63),
        // not the control character.
        Raise("OnKeyDown", new KeyEventArgs(Keys.ControlKey));
        Raise("OnKeyPress", new KeyPressEventArgs('\x03'));
        await Printed("KVM key 0x63 up");
        kvm.Close();
        window.Form.Close();
    });

    [Fact]
    public void BootImageServesTheFileToTheFirmwareAndShowsProgress() => UiThread.Run(async () =>
    {
        string image = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".img");
        // 128 sectors of 512 bytes come to 65 536 bytes, the amount the StandIn reports as read.
        File.WriteAllBytes(image, new byte[128 * 512]);
        var window = Open();
        Press(window.Form, "Boot image...");
        var storage = Assert.IsType<AmtStorageForm>(Assert.Single(window.Sessions));
        All(storage).OfType<TextBox>().First().Text = image;
        All(storage).OfType<CheckBox>().Single().Checked = true;
        var status = All(storage).OfType<Label>().Last();
        Press(storage, "Start redirection");
        await UiThread.Until(() => status.Text.Contains("bytes read by firmware") && status.Text.Contains("65"));
        await Printed("IDE-R floppy: 128 sectors of 512 bytes, read 65536 bytes");
        Press(storage, "Boot image next time");
        await UiThread.Until(() => status.Text.StartsWith("Image selected for the next boot"));
        await Printed("UseIDER=true IDERBootDevice=0");
        storage.Close();
        window.Form.Close();
        File.Delete(image);
    });

    [Fact]
    public void AWrongPasswordOrFirmwareCertificateIsRefused() => UiThread.Run(async () =>
    {
        var window = Open("wrong");
        Press(window.Form, "BIOS next boot");
        await UiThread.Until(() => window.Status.Text == "The firmware refused the user name or password.");
        window.Boxes[4].Text = "PW";
        // Sixty-four 'a' characters make a well-formed but wrong pin, so the refusal comes from
        // the certificate check.
        window.Boxes[5].Text = new string('a', 64);
        Press(window.Form, "BIOS next boot");
        await UiThread.Until(() => window.Status.Text == "The firmware certificate does not match the saved SHA-256 fingerprint.");
        window.Form.Close();
    });

    [Fact]
    public void TheGateRefusesPermitsItCannotTrustAndPermitsBoundElsewhere()
    {
        string pin = new('c', 64);
        // The permit is valid for five minutes, so expires - 600 below is five minutes in the
        // past.
        long expires = DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds();
        string Claims(string fingerprint, string mode, string viewer, string grant, long until) =>
            JsonSerializer.Serialize(new { fingerprint, mode, viewerKey = viewer, grant, expires = until });
        // Base64url without padding: '+' becomes '-', '/' becomes '_', and '=' is dropped.
        static string Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        // PLAIN-ECDSA yields the raw 64-byte r‖s signature rather than DER.
        var signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signer.Init(true, generator.GenerateKeyPair().Private);
        string body = Url(Encoding.UTF8.GetBytes(Claims(pin, "shutdown", "viewer", "grant", expires)));
        // The signed bytes are the ASCII of the encoded body, not the raw JSON.
        var signed = Encoding.ASCII.GetBytes(body);
        signer.BlockUpdate(signed, 0, signed.Length);
        var gate = new ConnectionLicenceGate();
        // The permit is well formed but signed with a freshly made key, so only the signer check
        // can refuse it.
        Assert.Equal("The hardware licence permit is not signed by VelteTix.",
            Assert.Throws<UnauthorizedAccessException>(() => gate.Validate(body + "." + Url(signer.GenerateSignature()), pin, "shutdown", "viewer", "grant")).Message);
        Assert.Equal("The hardware licence permit is malformed.",
            Assert.Throws<UnauthorizedAccessException>(() => gate.Validate("no-permit", pin, "shutdown", "viewer", "grant")).Message);

        // The pin is passed upper-case while the claims hold it lower-case, so the fingerprint
        // comparison ignores case.
        void Bound(string claims) => ConnectionLicenceGate.CheckBinding(JsonDocument.Parse(claims).RootElement, pin.ToUpperInvariant(), "shutdown", "viewer", "grant", DateTimeOffset.UtcNow);
        Bound(Claims(pin, "shutdown", "viewer", "grant", expires));
        foreach (var (claims, refusal) in new[]
        {
            (Claims(new string('d', 64), "shutdown", "viewer", "grant", expires), "another computer"),
            (Claims(pin, "control", "viewer", "grant", expires), "another connection mode"),
            (Claims(pin, "shutdown", "other viewer", "grant", expires), "another Viewer"),
            (Claims(pin, "shutdown", "viewer", "other grant", expires), "another grant"),
            (Claims(pin, "shutdown", "viewer", "grant", expires - 600), "has expired"),
        })
            Assert.Contains(refusal, Assert.Throws<UnauthorizedAccessException>(() => Bound(claims)).Message);
    }

    [Fact]
    public void KvmKeysMapToX11KeySymbols()
    {
        // Symbol is private and static, so it is reached by reflection.
        var symbol = typeof(AmtKvmForm).GetMethod("Symbol", BindingFlags.NonPublic | BindingFlags.Static)!;
        uint Map(Keys key) => (uint)symbol.Invoke(null, [key])!;
        // Ctrl and Alt map to their left-hand X11 keysyms. Keys.A maps to 0 because letters travel
        // through KeyPress instead.
        Assert.Equal([0xffbeu, 0xffc9u, 0xff0du, 0xffffu, 0xff51u, 0xffe3u, 0xffe9u, 0u],
            new[] { Keys.F1, Keys.F12, Keys.Enter, Keys.Delete, Keys.Left, Keys.ControlKey, Keys.Menu, Keys.A }.Select(Map));
    }
}
