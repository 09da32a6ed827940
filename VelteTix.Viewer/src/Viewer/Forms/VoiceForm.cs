using VelteTix.Shared.Localization;
using VelteTix.Shared.Realtime;

namespace VelteTix.Viewer;

/// <summary>
/// Two-way voice chat over a RemoteClient. When owns is true, closing the form disposes the client.
/// Otherwise closing only sends voice.stop, and only if a chat was running.
/// </summary>
public sealed class VoiceForm : Form
{
    readonly RemoteClient client;
    readonly string computerName;
    readonly Label device, sent, received, status;
    readonly ProgressBar microphone = new(), speaker = new();
    readonly Button start, stop;
    /// <summary>
    /// Refreshes the meters every 200 ms on the UI thread. The levels and byte counts are written
    /// from capture and event callbacks.
    /// </summary>
    readonly System.Windows.Forms.Timer meters = new() { Interval = 200 };
    readonly object gate = new();
    IVoiceDevice? audio;
    Task sending = Task.CompletedTask;
    long sentBytes, receivedBytes;
    int microphoneLevel, speakerLevel;
    volatile bool active, closed;
    bool disconnected;

    public VoiceForm(RemoteClient client, Computer computer, bool owns) {
        this.client = client;
        computerName = computer.Name;
        NativeUi.Setup(this, Caption(), 520, 265, true);
        UiText.BindText(this, Caption);
        device = NativeUi.Label(UiText.F("Two-way voice chat with {0}.", computer.Host), 15, 15, 490, 22);
        Controls.Add(NativeUi.Label("Microphone:", 15, 52, 110, 22));
        microphone.Bounds = new(130, 52, 150, 18);
        sent = NativeUi.Label("", 290, 52, 215, 22);
        Controls.Add(NativeUi.Label("Remote audio:", 15, 84, 110, 22));
        speaker.Bounds = new(130, 84, 150, 18);
        received = NativeUi.Label("", 290, 84, 215, 22);
        status = NativeUi.Label("Press Start to talk.", 15, 122, 490, 44);
        status.Name = "status";
        start = NativeUi.Button("Start", 210, 215, 95, async (_, _) => await StartAsync());
        stop = NativeUi.Button("Stop", 313, 215, 95, async (_, _) => await StopAsync());
        stop.Enabled = false;
        Button close = NativeUi.Button("Close", 416, 215, 90, (_, _) => Close());
        Controls.AddRange([device, microphone, sent, speaker, received, status, start, stop, close]);
        CancelButton = close;
        meters.Tick += (_, _) => ShowMeters();
        ShowMeters();
        client.Event += OnEvent;
        client.Disconnected += Disconnected;
        FormClosed += async (_, _) => {
            closed = true;
            meters.Dispose();
            client.Event -= OnEvent;
            client.Disconnected -= Disconnected;
            // Read active before clearing it, so voice.stop goes out only when a chat was actually
            // running. Errors during close are swallowed because the form is already gone.
            bool talking = active;
            active = false;
            audio?.Dispose();
            try {
                if (owns) await client.DisposeAsync();
                else if (talking) await client.RequestAsync("voice.stop");
            } catch { }
        };
    }

    internal async Task StartAsync() {
        if (active || closed || disconnected) return;
        start.Enabled = false;
        try {
            audio ??= VoiceDevice.Open();
            device.Text = UiText.F("Audio device: {0}", UiText.T(audio.Name));
            await client.RequestAsync("voice.start", new { rate = VoiceDevice.Rate, bits = 16, channels = 1 });
            // Set before audio.Start, so Captured does not drop the first buffers on its active
            // check.
            active = true;
            audio.Start(Captured);
            meters.Start();
            stop.Enabled = true;
            status.Text = UiText.T("Voice chat active: what the microphone records is sent, the remote audio is played.");
        } catch (Exception error) {
            start.Enabled = !disconnected;
            status.Text = UiText.F("Failed: {0}", UiText.T(error.Message));
            NativeUi.Error(this, error);
        }
    }

    internal async Task StopAsync() {
        if (!active) return;
        active = false;
        audio?.Stop();
        meters.Stop();
        stop.Enabled = false;
        // Zero the levels so the meters drop to empty once stopped, not frozen at the last
        // reading.
        microphoneLevel = speakerLevel = 0;
        status.Text = UiText.T("Voice chat stopped.");
        try { await client.RequestAsync("voice.stop"); }
        catch (Exception error) { if (!closed && !disconnected) NativeUi.Error(this, error); }
        ShowMeters();
        start.Enabled = !disconnected && !closed;
    }

    void Captured(byte[] pcm) {
        if (!active) return;
        microphoneLevel = Level(pcm);
        // Each send is chained onto the previous one under gate, so buffers go out one at a time
        // in capture order. After a failed send, the next buffer is skipped and the chain then
        // carries on. Buffers queued after a stop are not sent.
        lock (gate) sending = sending.ContinueWith(previous => previous.Exception is null && active ? Send(pcm) : Task.CompletedTask, TaskScheduler.Default).Unwrap();
    }

    async Task Send(byte[] pcm) {
        await client.SendAsync("voice.audio", new { rate = VoiceDevice.Rate }, bytes: pcm);
        Interlocked.Add(ref sentBytes, pcm.Length);
    }

    void OnEvent(Message message) {
        if (!active || closed || message.Type != "voice.audio" || message.Bytes is null) return;
        audio?.Play(message.Bytes);
        Interlocked.Add(ref receivedBytes, message.Bytes.Length);
        speakerLevel = Level(message.Bytes);
    }

    /// <summary>
    /// Peak of 16-bit little-endian signed samples, scaled so about a third of full scale reads
    /// 100. Example: peak 8192 gives 8192*300/32768 = 75, and any peak of 10923 or more gives 100.
    /// An odd trailing byte is ignored.
    /// </summary>
    static int Level(byte[] pcm) {
        int peak = 0;
        for (int i = 0; i + 1 < pcm.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)(short)(pcm[i] | pcm[i + 1] << 8)));
        return Math.Min(100, peak * 300 / 32768);
    }

    void ShowMeters() {
        microphone.Value = microphoneLevel;
        speaker.Value = speakerLevel;
        sent.Text = UiText.F("Sent {0:N0} KB", Interlocked.Read(ref sentBytes) / 1024);
        received.Text = UiText.F("Played {0:N0} KB", Interlocked.Read(ref receivedBytes) / 1024);
    }

    string Caption() => UiText.F("{0} — Voice Chat — VelteTix", computerName) + (disconnected ? UiText.T(" — disconnected") : "");

    void Disconnected(string reason) {
        // Disconnected may be raised off the UI thread, so the work is posted.
        // InvalidOperationException covers the handle going away between the check and
        // BeginInvoke.
        if (!closed && IsHandleCreated) try {
            BeginInvoke(() => {
                disconnected = true;
                active = false;
                audio?.Stop();
                meters.Stop();
                Text = Caption();
                start.Enabled = stop.Enabled = false;
                status.Text = UiText.F("Disconnected: {0}", UiText.T(reason));
            });
        } catch (InvalidOperationException) { }
    }
}
