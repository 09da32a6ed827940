using System.Reflection;
using VelteTix.Viewer;

namespace VelteTix.Viewer.Tests;

public class SessionTests
{
    /// <summary>
    /// Port 0 lets the system choose a free port. The fingerprint and port are read back from the
    /// server's output.
    /// </summary>
    internal static StandIn StartServer(out Computer computer, params string[] options)
    {
        StandIn server = StandIn.Start(["server", "--port", "0", "--user", "ann", "--password", "pw1", .. options]);
        // WaitFor scans every line printed so far, so the order of these two reads does not
        // matter.
        computer = new() { Name = "Lab PC", Host = "127.0.0.1", Username = "ann", Fingerprint = server.WaitFor("fingerprint: (\\w{64})"),
            Port = int.Parse(server.WaitFor(@"listening on 127\.0\.0\.1:(\d+)")) };
        return server;
    }

    internal static async Task<RemoteClient> Connect(Computer computer, string mode)
    {
        RemoteClient client = new() { WaitForDesktopOptions = true };
        await client.ConnectAsync(computer.Host, computer.Port, computer.Fingerprint, Access(mode));
        return client;
    }

    /// <summary>
    /// WaitFor blocks, so it runs on the pool. Awaiting it on the UI thread keeps the message loop
    /// running.
    /// </summary>
    static Task Printed(StandIn server, string pattern) => Task.Run(() => server.WaitFor(pattern));
    /// <summary>
    /// The protected On* handlers are invoked directly, since the events cannot be raised from
    /// outside.
    /// </summary>
    static void Raise(Control control, string handler, EventArgs args) => control.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [args]);
    /// <summary>
    /// The position is given as a fraction of the canvas. The server reports it back as the same
    /// fraction, for example 0.500,0.500.
    /// </summary>
    static void Mouse(Control canvas, string handler, double x, double y) => Raise(canvas, handler, new MouseEventArgs(MouseButtons.Left, 1, (int)(canvas.Width * x), (int)(canvas.Height * y), 0));
    static ToolStripButton Tool(Form form, string text) => form.Controls.OfType<ToolStrip>().SelectMany(strip => strip.Items.OfType<ToolStripButton>()).Single(button => button.Text == text);

    static async Task<DesktopForm> ShowDesktop(RemoteClient client, Computer computer, string mode)
    {
        DesktopForm form = new(client, computer, mode);
        form.Show();
        ScreenCanvas canvas = Field<ScreenCanvas>(form, "canvas");
        // Input sent before the first frame has no picture to map onto, so wait for one.
        await UiThread.Until(() => { lock (canvas.FrameLock) return canvas.Frame is not null; });
        return form;
    }

    [Fact]
    public void FullControlShowsThePictureAndCarriesInput()
    {
        using StandIn server = StartServer(out Computer computer);
        UiThread.Run(async () =>
        {
            DesktopForm form = await ShowDesktop(await Connect(computer, "control"), computer, "control");
            ScreenCanvas canvas = Field<ScreenCanvas>(form, "canvas");
            Mouse(canvas, "OnMouseDown", 0.5, 0.5);
            Mouse(canvas, "OnMouseUp", 0.5, 0.5);
            // -120 is one wheel notch downwards.
            Raise(canvas, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 10, 10, -120));
            foreach (char c in "hi") Raise(canvas, "OnKeyPress", new KeyPressEventArgs(c));
            // Keys.F5 is 116, the number the server prints.
            Raise(canvas, "OnKeyDown", new KeyEventArgs(Keys.F5));
            Tool(form, "Ctrl+Alt+Del").PerformClick();
            // All input is sent before any line is awaited. WaitFor also matches lines printed
            // earlier, so this order is fine.
            await Printed(server, @"input: left down at 0\.500,0\.500");
            await Printed(server, @"input: wheel -120");
            await Printed(server, "typed: hi");
            await Printed(server, "key 116 down");
            await Printed(server, @"sas: Ctrl\+Alt\+Del requested \(1\)");
            form.Close();
        });
        server.WaitFor(@"session ended: ann \(control\)");
    }

    [Fact]
    public void DesktopOptionsFitFullScreenAndClipboardBothWays()
    {
        using StandIn server = StartServer(out Computer computer, "--monitors", "2");
        UiThread.Run(async () =>
        {
            DesktopForm form = await ShowDesktop(await Connect(computer, "control"), computer, "control");
            ScreenCanvas canvas = Field<ScreenCanvas>(form, "canvas");
            // These are the defaults the server reports once the desktop opens.
            await Printed(server, "options: monitor 1, quality 70, width 1920, 30 fps, 24-bit colours, clipboard off");
            // Changing these three and pressing fit is expected to send a single new set of
            // options.
            Field<ToolStripComboBox>(form, "monitors").SelectedIndex = 1;
            Field<ToolStripComboBox>(form, "quality").SelectedIndex = 2;
            Field<ToolStripComboBox>(form, "colors").SelectedIndex = 3;
            Field<ToolStripButton>(form, "fit").PerformClick();
            await Printed(server, "options: monitor 2, quality 90, width 1024, 30 fps, 8-bit colours");
            // Fit undocks the canvas and sizes it to the remote picture.
            await UiThread.Until(() => canvas.Dock == DockStyle.None && canvas.Size == new Size(1024, 768));
            Tool(form, "Full screen").PerformClick();
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            Tool(form, "Full screen").PerformClick();
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);

            // The clipboard needs an STA thread, which the UI thread is.
            Clipboard.SetText("copied here");
            Field<ToolStripButton>(form, "sync").PerformClick();
            await Printed(server, "clipboard: copied here");
            // A second client sets the clipboard on the server, which must reach the first
            // client's form.
            RemoteClient remote = await Connect(computer, "control");
            await remote.SendAsync("clipboard.set", new { text = "copied there" });
            await UiThread.Until(() => Clipboard.GetText() == "copied there");
            await remote.DisposeAsync();
            form.Close();
        });
    }

    [Fact]
    public void SupportToolsDrawWriteClearAndAskForPrivacy()
    {
        using StandIn server = StartServer(out Computer computer, "--auto-approve-after", "0");
        UiThread.Run(async () =>
        {
            DesktopForm form = await ShowDesktop(await Connect(computer, "control"), computer, "control");
            ScreenCanvas canvas = Field<ScreenCanvas>(form, "canvas");
            ToolStripStatusLabel status = Field<ToolStripStatusLabel>(form, "status");
            // Tool items may stay disabled for a while after the desktop opens, so wait until they
            // can be clicked.
            async Task Pick(string tool) { var item = Field<ToolStripMenuItem>(form, tool); await UiThread.Until(() => item.Enabled); item.PerformClick(); }
            await Pick("drawTool");
            // Down, move and up give the three ink points the server reports.
            Mouse(canvas, "OnMouseDown", 0.2, 0.2); Mouse(canvas, "OnMouseMove", 0.4, 0.3); Mouse(canvas, "OnMouseUp", 0.6, 0.5);
            await Printed(server, @"annotation: Ink 3 point\(s\)");
            await Pick("textTool");
            // Set before the click, because the click opens the text dialog as a modal.
            UiThread.Answer = dialog => { All(dialog).OfType<TextBox>().Single().Text = "look here"; return Press(dialog, "OK"); };
            Mouse(canvas, "OnMouseDown", 0.5, 0.6);
            await Printed(server, @"annotation: Text 1 point\(s\) look here");
            await Pick("clearTool");
            await Printed(server, @"annotation: Clear 0 point\(s\)");
            await Pick("pauseInput");
            await Printed(server, "privacy: approved, now InputPaused");
            await UiThread.Until(() => status.Text == "Pause keyboard and mouse");
            await Pick("privateDisplay");
            await Printed(server, "privacy: approved, now PrivateDisplay");
            await UiThread.Until(() => status.Text == "Blank screen and pause input");
            await Pick("restorePrivacy");
            await Printed(server, "privacy: restored");
            await UiThread.Until(() => status.Text == "Remote screen and input restored.");
            form.Close();
        });
    }

    [Fact]
    public void ViewOnlySendsNoInput()
    {
        using StandIn server = StartServer(out Computer computer);
        UiThread.Run(async () =>
        {
            DesktopForm form = await ShowDesktop(await Connect(computer, "view"), computer, "view");
            Assert.False(Tool(form, "Ctrl+Alt+Del").Enabled);
            Mouse(Field<ScreenCanvas>(form, "canvas"), "OnMouseDown", 0.5, 0.5);
            form.Close();
        });
        server.WaitFor(@"session ended: ann \(view\)");
        Assert.Throws<TimeoutException>(() => server.WaitFor("input: ", 1));
    }

    [Fact]
    public void TerminalRunsACommand()
    {
        using StandIn server = StartServer(out Computer computer);
        UiThread.Run(async () =>
        {
            TerminalForm form = new(await Connect(computer, "terminal"), computer);
            form.Show();
            TerminalCanvas canvas = Field<TerminalCanvas>(form, "canvas");
            await Printed(server, "terminal: /bin/sh started");
            foreach (char c in "echo $((6*7))") Raise(canvas, "OnKeyPress", new KeyPressEventArgs(c));
            Raise(canvas, "OnKeyDown", new KeyEventArgs(Keys.Enter));
            await UiThread.Until(() => Field<string[]>(canvas, "lines").Any(line => line.Trim() == "42"));
            form.Close();
        });
        server.WaitFor(@"session ended: ann \(terminal\)");
    }

    [Fact]
    public void ChatGoesBothWays()
    {
        using StandIn server = StartServer(out Computer computer);
        UiThread.Run(async () =>
        {
            ChatForm form = new(await Connect(computer, "chat"), computer, true);
            form.Show();
            Field<TextBox>(form, "input").Text = "hello there";
            Press(form, "Send");
            TextBox history = Field<TextBox>(form, "history");
            // 11 is the length of "hello there".
            await UiThread.Until(() => history.Text.Contains("Remote user: I read \"hello there\" (11 characters)."));
            Assert.Contains("You: hello there", history.Text);
            form.Close();
        });
        server.WaitFor("chat from ann: hello there");
    }

    [Fact]
    public void MessageAndPowerActionReachTheServer()
    {
        using StandIn server = StartServer(out Computer computer);
        UiThread.Run(async () =>
        {
            MessageForm message = new(await Connect(computer, "message"), computer);
            message.Show();
            All(message).OfType<TextBox>().Single().Text = "Lunch at noon";
            Press(message, "Send");
            await UiThread.Until(() => message.IsDisposed);
            PowerForm power = new(await Connect(computer, "shutdown"), computer);
            power.Show();
            All(power).OfType<RadioButton>().Single(radio => radio.Text == "Restart computer").Checked = true;
            // The first box asks for confirmation (Yes). The second reports the result (OK).
            UiThread.Answer = dialog => Press(dialog, "Yes") || Press(dialog, "OK");
            Press(power, "Execute");
            await UiThread.Until(() => power.IsDisposed);
            Assert.Contains(UiThread.Seen, text => text.Contains("The remote computer accepted the operation."));
        });
        server.WaitFor("message for the user: Lunch at noon");
        server.WaitFor(@"power: restart requested \(stand-in: not carried out\)");
    }

    static async Task<MainForm> SignedInMain(StandIn cloud, string url, string mode)
    {
        (await CloudTests.SignedIn(cloud, "ann@example.com")).Dispose();
        CloudTests.Admin(url, "admin/plan", new { email = "ann@example.com", plan = "trial" });
        MainForm main = new(null, mode);
        main.Show();
        return main;
    }

    static Task Open(MainForm main, Computer computer) =>
        (Task)typeof(MainForm).GetMethod("Open", BindingFlags.NonPublic | BindingFlags.Instance, null, [typeof(Computer)], null)!.Invoke(main, [computer])!;

    [Fact]
    public void OpenThroughAGateway()
    {
        using StandIn cloud = CloudTests.StartCloud(out string url);
        using StandIn server = StartServer(out Computer computer);
        using StandIn gateway = StandIn.Start("server", "--port", "0", "--user", "gate", "--password", "pw2", "--gateway");
        (computer.GatewayHost, computer.GatewayUsername, computer.GatewayFingerprint, computer.GatewayPort) =
            ("127.0.0.1", "gate", gateway.WaitFor("fingerprint: (\\w{64})"), int.Parse(gateway.WaitFor(@"listening on 127\.0\.0\.1:(\d+)")));
        UiThread.Run(async () =>
        {
            MainForm main = await SignedInMain(cloud, url, "chat");
            // One answer serves both login dialogs. The user name decides which password is filled
            // in.
            UiThread.Answer = dialog => { Field<TextBox>(dialog, "password").Text = Field<TextBox>(dialog, "username").Text == "gate" ? "pw2" : "pw1"; return Press(dialog, "OK"); };
            var before = Application.OpenForms.OfType<ChatForm>().ToArray();
            await Open(main, computer);
            // Allow the close without asking.
            main.ConfirmSessionClose = _ => true;
            Application.OpenForms.OfType<ChatForm>().Except(before).Single().Close();
            main.Dispose();
        }, 120);
        gateway.WaitFor("gateway: forwarding gate to");
        server.WaitFor(@"login ann \(chat, zalderen\): accepted");
    }

    [Fact]
    public void OpenLogsInTracksTheSessionAndClosesIt()
    {
        using StandIn cloud = CloudTests.StartCloud(out string url);
        using StandIn server = StartServer(out Computer computer);
        UiThread.Run(async () =>
        {
            MainForm main = await SignedInMain(cloud, url, "control");
            Task Open() => SessionTests.Open(main, computer);
            var before = Application.OpenForms.OfType<DesktopForm>().ToArray();
            DesktopForm Shown() => Application.OpenForms.OfType<DesktopForm>().Except(before).Single();
            string password = "wrong";
            List<string> said = [];
            UiThread.Answer = dialog =>
            {
                if (dialog is Ui.LoginForm) Field<TextBox>(dialog, "password").Text = password; else said.Add(UiThread.Said(dialog));
                return Press(dialog, "OK");
            };
            await Open();
            // A wrong password yields exactly one error box, and no desktop opens.
            Assert.Contains("Access denied: the user name or password is incorrect.", Assert.Single(said));
            password = "pw1";
            await Open();
            DesktopForm desktop = Shown();
            // The next Open must reuse the open desktop without showing the login dialog. A value
            // that would fail makes any new login visible.
            password = "not asked again";
            await Open();
            Assert.Same(desktop, Shown());
            await Printed(server, @"login ann \(control, zalderen\): accepted");

            // The tray entry carries the number of open sessions.
            var sessions = Field<ContextMenuStrip>(main, "trayMenu").Items.OfType<ToolStripMenuItem>().Single(item => item.Text == "Active sessions (1)");
            var session = sessions.DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.Text.StartsWith("Lab PC — "));
            session.DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.Text == "Disconnect").PerformClick();
            await UiThread.Until(() => desktop.IsDisposed && main.ActiveSessionCount == 0);
            await Printed(server, @"session ended: ann \(control\)");

            password = "pw1";
            await Open();
            desktop = Shown();
            bool close = false;
            // While this returns false, closing the desktop is cancelled and the session stays
            // counted.
            main.ConfirmSessionClose = name => name == "Lab PC" && close;
            desktop.Close();
            Assert.False(desktop.IsDisposed);
            Assert.Equal(1, main.ActiveSessionCount);
            close = true;
            desktop.Close();
            await UiThread.Until(() => desktop.IsDisposed && main.ActiveSessionCount == 0);
            main.Dispose();
        }, 120);
    }
}
