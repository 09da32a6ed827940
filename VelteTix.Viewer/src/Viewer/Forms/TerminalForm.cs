/*
 * Shows a remote terminal in a canvas that exchanges messages with a RemoteClient. Keystrokes are
 * sent as terminal.input and canvas size changes as terminal.resize, while terminal.output events
 * are decoded and fed to the canvas on the form's thread. The terminal is started when the form is
 * first shown. On close, the handlers are detached and the client is either disposed, when owns is
 * true, or asked to stop the terminal.
 */
using System.Text;
using System.Windows.Forms;
using VelteTix.Shared.Localization;

namespace VelteTix.Viewer;

public sealed class TerminalForm : Form
{
    private readonly RemoteClient client;
    private bool closed;
    private bool disconnected;
    private readonly string computerName;
    private readonly TerminalCanvas canvas = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// A stateful decoder, called with flush false, carries UTF-8 sequences that are split across
    /// output messages over to the next message instead of mangling them.
    /// </summary>
    private readonly Decoder decoder = Encoding.UTF8.GetDecoder();
    public TerminalForm(RemoteClient client, Computer computer, bool owns = true) {
        this.client = client;
        computerName = computer.Name;
        NativeUi.Setup(this, Caption(), 920, 610);
        UiText.BindText(this, Caption);
        Controls.Add(canvas);
        canvas.Send = bytes => client.SendAsync("terminal.input", bytes: bytes);
        client.Event += Output;
        client.Disconnected += Disconnected;
        Shown += async (_, _) => {
            try { await client.RequestAsync("terminal.start"); canvas.Focus(); }
            catch (Exception error) { NativeUi.Error(this, error); }
        };
        canvas.SizeChanged += async (_, _) => {
            if (!IsHandleCreated || closed) return;
            try { await client.SendAsync("terminal.resize", new { columns = canvas.Columns, rows = canvas.Rows }); }
            catch { }
        };
        UiText.PreventMirroring(this);
        UiText.KeepLeftToRight(canvas);
        FormClosed += async (_, _) => {
            // Set first so that late output, resize and disconnect callbacks are ignored.
            closed = true;
            client.Event -= Output;
            client.Disconnected -= Disconnected;
            try {
                if (owns) await client.DisposeAsync();
                else await client.RequestAsync("terminal.stop");
            } catch { }
        };
    }
    private void Output(Message message) {
        if (closed || message.Type != "terminal.output" || message.Bytes is null) return;
        // GetMaxCharCount gives a worst-case buffer size, and count trims it to the characters
        // actually produced.
        var characters = new char[Encoding.UTF8.GetMaxCharCount(message.Bytes.Length)];
        var count = decoder.GetChars(message.Bytes, characters, false);
        var text = new string(characters, 0, count);
        // InvalidOperationException is swallowed, so output that arrives when the form's handle is
        // unavailable is dropped.
        try { BeginInvoke(() => canvas.Feed(text)); } catch (InvalidOperationException) { }
    }
    private string Caption() => UiText.F("{0} — Terminal — VelteTix", computerName) +
        (disconnected ? UiText.T(" — disconnected") : "");
    private void Disconnected(string reason) {
        // The caption and canvas are changed through BeginInvoke, and only when the form is still
        // open and has a handle.
        if (!closed && IsHandleCreated) BeginInvoke(() => {
            disconnected = true;
            Text = Caption();
            canvas.Enabled = false;
        });
    }
}
