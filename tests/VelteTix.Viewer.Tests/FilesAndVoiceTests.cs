namespace VelteTix.Viewer.Tests;

public sealed class FilesAndVoiceTests : IDisposable
{
    readonly string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vt-files-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly string shared, local;
    readonly List<StandIn> servers = [];
    readonly Computer computer = new() { Name = "Stand-in", Host = "127.0.0.1" };

    public FilesAndVoiceTests()
    {
        // Creating shared/docs creates shared as well. Taking the parent leaves the served root
        // holding exactly docs and top.txt, the two entries the root listing waits for.
        shared = Directory.CreateDirectory(Path.Combine(work, "shared", "docs")).Parent!.FullName;
        local = Directory.CreateDirectory(Path.Combine(work, "local")).FullName;
        // A fixed seed gives the same bytes every run, so the download can be compared byte for
        // byte with this file.
        File.WriteAllBytes(Path.Combine(shared, "docs", "report.bin"), Random(150_000, 1));
        File.WriteAllText(Path.Combine(shared, "top.txt"), "top");
    }

    public void Dispose()
    {
        // The servers serve files from under work, so they are stopped before that folder is
        // deleted.
        foreach (StandIn server in servers) server.Dispose();
        Directory.Delete(work, true);
    }

    [Fact]
    public void FileTransferBrowsesDownloadsAndUploads()
    {
        StandIn server = Server();
        RemoteClient client = Connect(server, "files");
        string upload = Path.Combine(local, "notes.bin");
        File.WriteAllBytes(upload, Random(70_000, 2));
        UiThread.Run(async () =>
        {
            var form = new FileTransferForm(client, computer, true);
            form.Show();
            ListView entries = Find<ListView>(form, "entries");
            TextBox path = Find<TextBox>(form, "remotePath");
            // The form lists the remote root by itself once shown; nothing is listed until this
            // wait passes.
            await UiThread.Until(() => entries.Items.Count == 2);
            Assert.Equal(["docs", "top.txt"], entries.Items.Cast<ListViewItem>().Select(item => item.Text));

            await form.ListAsync("docs");
            Assert.Equal("/docs", path.Text);
            Assert.Equal("report.bin", Assert.Single(entries.Items.Cast<ListViewItem>()).Text);
            form.Controls.OfType<Button>().Single(button => button.Text == "Up").PerformClick();
            await UiThread.Until(() => path.Text == "/" && entries.Items.Count == 2);

            await form.DownloadAsync("docs/report.bin", local);
            Assert.Equal(File.ReadAllBytes(Path.Combine(shared, "docs", "report.bin")), File.ReadAllBytes(Path.Combine(local, "report.bin")));

            // Uploads go into the folder listed last, so docs is listed again to send notes.bin to
            // shared/docs.
            await form.ListAsync("docs");
            await form.UploadAsync(upload);
            Assert.Equal(File.ReadAllBytes(upload), File.ReadAllBytes(Path.Combine(shared, "docs", "notes.bin")));
            Assert.Contains("notes.bin", entries.Items.Cast<ListViewItem>().Select(item => item.Text));
            form.Close();
            // Closing the form also ends the client's connection.
            await UiThread.Until(() => !client.IsConnected);
        });
        // The byte count in the server's log must match the 70,000 bytes written above.
        server.WaitFor(@"files: received /docs/notes\.bin \(70000 of 70000 bytes\)");
    }

    [Fact]
    public void VoiceSendsTheRecordedAudioAndPlaysWhatComesBack()
    {
        StandIn server = Server();
        RemoteClient client = Connect(server, "voice");
        long sentKilobytes = 0;
        UiThread.Run(async () =>
        {
            var form = new VoiceForm(client, computer, true);
            form.Show();
            await form.StartAsync();
            Label sent = Meter(form, "Sent "), played = Meter(form, "Played ");
            // This waits until audio has come back, at least 10 KB of it, before stopping.
            await UiThread.Until(() => Kilobytes(played) >= 10);
            await form.StopAsync();
            Assert.Contains("stopped", Find<Label>(form, "status").Text);
            // The meter is read after StopAsync, so it no longer changes and can match the
            // server's final total.
            sentKilobytes = Kilobytes(sent);
            form.Close();
        });
        // Integer division matches the meter's whole kilobytes: 20,999 bytes gives 20.
        Assert.Equal(long.Parse(server.WaitFor(@"voice: stopped; (\d+) bytes")) / 1024, sentKilobytes);
    }

    static Label Meter(Form form, string prefix) => form.Controls.OfType<Label>().Single(label => label.Text.StartsWith(prefix));

    /// <summary>
    /// The number is the second word of the meter's text, with thousands separators removed: "Sent
    /// 1,234" gives 1234.
    /// </summary>
    static long Kilobytes(Label meter) => long.Parse(meter.Text.Split(' ')[1].Replace(",", ""));

    [Fact]
    public void MissingPathsAndRefusedRightsAreReported()
    {
        StandIn server = Server();
        RemoteClient client = Connect(server, "files");
        // Every dialog is closed as soon as it opens, and its text is kept in UiThread.Seen for
        // the asserts below.
        UiThread.Answer = dialog => { dialog.Close(); return true; };
        UiThread.Run(async () =>
        {
            var form = new FileTransferForm(client, computer, true);
            form.Show();
            await UiThread.Until(() => Find<ListView>(form, "entries").Items.Count == 2);
            await form.ListAsync("/nowhere");
            Assert.Contains(UiThread.Seen, text => text.Contains("The remote path was not found: /nowhere"));
            Assert.Contains("/nowhere", Find<Label>(form, "status").Text);
            await form.DownloadAsync("docs/gone.bin", local);
            // A failed download must leave neither the file nor its .part file behind.
            Assert.False(File.Exists(Path.Combine(local, "gone.bin")) || File.Exists(Path.Combine(local, "gone.bin.part")));
            Assert.Contains(UiThread.Seen, text => text.Contains("The remote path was not found: /docs/gone.bin"));
            form.Close();
        });

        // This server refuses voice, so a session opened in control mode cannot start voice chat.
        RemoteClient denied = Connect(Server("--deny", "voice"), "control");
        UiThread.Run(async () =>
        {
            var form = new VoiceForm(denied, computer, true);
            form.Show();
            await form.StartAsync();
            Assert.Contains(UiThread.Seen, text => text.Contains("Voice chat is not allowed in this session."));
            form.Close();
        });
    }

    StandIn Server(params string[] options)
    {
        // Port 0 lets the system pick a free port; Connect reads the real one from the server's
        // log.
        StandIn server = StandIn.Start(["server", "--port", "0", "--user", "alice", "--password", "s3cret", "--files", shared, .. options]);
        servers.Add(server);
        return server;
    }

    static RemoteClient Connect(StandIn server, string mode)
    {
        // The 64-hex-digit fingerprint from the log is pinned in the login, so the client accepts
        // only this server.
        string fingerprint = server.WaitFor("fingerprint: ([0-9A-F]{64})"), port = server.WaitFor(@"listening on 127\.0\.0\.1:(\d+)");
        RemoteClient client = new();
        client.ConnectAsync("127.0.0.1", int.Parse(port), fingerprint, new Login("alice", "s3cret", mode, 1, "zalderen", false, "", "", null, false)).GetAwaiter().GetResult();
        return client;
    }

    /// <summary>
    /// Searches nested controls too; Single fails if the name is missing or used twice.
    /// </summary>
    static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    static byte[] Random(int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }
}
