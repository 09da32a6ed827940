/*
 * Shows a remote machine's firmware screen in a window and forwards the local mouse and keyboard
 * to it through an AmtKvm session. The caller builds the form and then awaits Connect, which uses
 * the stored password once and then clears it. Frame events replace the canvas bitmap on the UI
 * thread, and a Disconnected event disables the canvas. The held set and the buttons mask record
 * input that has been sent, so that releases can be matched and leaving the window can let
 * everything go.
 */
namespace VelteTix.Viewer;

using VelteTix.Shared;
using VelteTix.Shared.Localization;

sealed class AmtKvmForm : Form
{
    private readonly Computer computer;
    private readonly AmtKvm kvm = new();
    private readonly ScreenCanvas canvas = new() { Dock = DockStyle.Fill };
    private readonly ToolStripStatusLabel status = new("Connecting to firmware...");
    /// <summary>
    /// Codes whose press was sent from KeyDown; KeyUp, KeyPress and Deactivate read it.
    /// </summary>
    private readonly HashSet<uint> held = [];
    private string password;
    /// <summary>
    /// Mask of pressed buttons: 1 left, 2 middle, 4 right.
    /// </summary>
    private byte buttons;
    public AmtKvmForm(Computer computer, string password)
    {
        this.computer = computer;
        this.password = password;
        NativeUi.Setup(this, computer.Name + " — Intel AMT KVM — VelteTix", 1100, 740, false);
        UiText.PreventMirroring(this); UiText.KeepLeftToRight(canvas);
        var tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        var fullscreen = new ToolStripButton("Full screen");
        fullscreen.Click += (_, _) =>
        {
            // A borderless window is treated as already full screen, so the click toggles back to
            // sizable and Normal.
            bool full = FormBorderStyle == FormBorderStyle.None;
            WindowState = FormWindowState.Normal;
            FormBorderStyle = full ? FormBorderStyle.Sizable : FormBorderStyle.None;
            WindowState = full ? FormWindowState.Normal : FormWindowState.Maximized;
        };
        tools.Items.Add(fullscreen);
        var cad = new ToolStripButton("Ctrl+Alt+Del");
        cad.Click += async (_, _) =>
        {
            // These are the codes Symbol gives ControlKey, Menu and Delete. They are pressed in
            // this order, held for 80 ms, then released in reverse order.
            uint[] order = [0xffe3, 0xffe9, 0xffff];
            foreach (uint key in order) await Safe(() => kvm.KeyAsync(key, true));
            await Task.Delay(80);
            foreach (uint key in Enumerable.Reverse(order)) await Safe(() => kvm.KeyAsync(key, false));
        };
        tools.Items.Add(cad);
        var statusBar = new StatusStrip(); statusBar.Items.Add(status);
        Controls.Add(canvas); Controls.Add(tools); Controls.Add(statusBar);
        kvm.Frame += bitmap =>
        {
            try
            {
                // If the form has already been disposed, nothing else will free the frame.
                if (IsDisposed)
                {
                    bitmap.Dispose();
                    return;
                }
                Invoke(() =>
                {
                    // The old bitmap is disposed only after the canvas holds the new one, so a
                    // paint never sees a disposed frame.
                    var previous = canvas.Frame; canvas.Frame = bitmap; canvas.Invalidate(); previous?.Dispose();
                });
            }
            catch (InvalidOperationException)
            {
                // Firmware frames can lose the race with user-initiated close.
                bitmap.Dispose();
            }
        };
        kvm.Disconnected += reason =>
        {
            // BeginInvoke needs a window handle, so the event is dropped when there is none.
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(() => { status.Text = reason; canvas.Enabled = false; });
        };
        canvas.MouseDown += async (_, e) =>
        {
            canvas.Focus();
            // For example, Left then Right held gives 1|4 = 5.
            buttons |= e.Button switch { MouseButtons.Left => 1, MouseButtons.Middle => 2, MouseButtons.Right => 4, _ => 0 };
            if (canvas.Normalize(e.Location) is var p and not null)
                await Safe(() => kvm.PointerAsync(p.Value.X, p.Value.Y, buttons));
        };
        canvas.MouseUp += async (_, e) =>
        {
            // Only the released button's bit is cleared: 5 with Right up becomes 1.
            buttons &= (byte)~(e.Button switch { MouseButtons.Left => 1, MouseButtons.Middle => 2, MouseButtons.Right => 4, _ => 0 });
            if (canvas.Normalize(e.Location) is var p and not null) await Safe(() => kvm.PointerAsync(p.Value.X, p.Value.Y, buttons));
        };
        canvas.MouseMove += async (_, e) =>
        {
            // Moves are sent only while the canvas has focus, which MouseDown gives it.
            if (canvas.Focused && canvas.Normalize(e.Location) is var p and not null) await Safe(() => kvm.PointerAsync(p.Value.X, p.Value.Y, buttons));
        };
        canvas.MouseWheel += async (_, e) =>
        {
            if (canvas.Normalize(e.Location) is not { } p) return;
            // A scroll step is one report with bit 8 (up) or 16 (down) added, then one without it.
            // With no buttons held, scrolling up sends 8 and then 0.
            await Safe(() => kvm.PointerAsync(p.X, p.Y, (byte)(buttons | (e.Delta > 0 ? 8 : 16))));
            await Safe(() => kvm.PointerAsync(p.X, p.Y, buttons));
        };
        canvas.KeyDown += async (_, e) =>
        {
            uint key = Symbol(e.KeyCode);
            if (key == 0) return;
            // Suppressing KeyPress keeps a mapped key from also being sent as a character.
            e.SuppressKeyPress = true; held.Add(key);
            await Safe(() => kvm.KeyAsync(key, true));
        };
        canvas.KeyUp += async (_, e) =>
        {
            uint key = Symbol(e.KeyCode);
            // Releases are sent only for presses that were sent, such as a key held before the
            // canvas had focus.
            if (key == 0 || !held.Remove(key)) return;
            e.SuppressKeyPress = true; await Safe(() => kvm.KeyAsync(key, false));
        };
        canvas.KeyPress += async (_, e) =>
        {
            // With Control held, Ctrl+C arrives as 3; adding '@' gives 'C', which is lowered to
            // 'c'.
            char typed = e.KeyChar < ' ' && held.Contains(0xffe3) ? char.ToLowerInvariant((char)(e.KeyChar + '@')) : e.KeyChar;
            if (char.IsControl(typed)) return;
            // Characters above U+00FF get bit 24 set: '€' (U+20AC) becomes 0x010020AC.
            uint key = typed > '\u00ff' ? 0x01000000u | typed : typed;
            e.Handled = true;
            await Safe(() => kvm.KeyAsync(key, true));
            await Safe(() => kvm.KeyAsync(key, false));
        };
        Deactivate += async (_, _) =>
        {
            // The snapshot keeps the loop valid if key handlers change held during the awaits.
            foreach (uint key in held.ToArray()) await Safe(() => kvm.KeyAsync(key, false));
            held.Clear();
            buttons = 0;
        };
        FormClosed += async (_, _) =>
        {
            password = ""; await kvm.DisposeAsync(); canvas.Frame?.Dispose();
        };
    }
    /// <summary>
    /// Send errors appear in the status bar instead of escaping the async event handlers.
    /// </summary>
    private async Task Safe(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { if (!IsDisposed) status.Text = UiText.T(ex.Message); }
    }
    public async Task Connect()
    {
        try
        {
            await kvm.ConnectAsync(computer.AmtHost, computer.AmtKvmPort, computer.AmtFingerprint, computer.AmtUsername, password);
            status.Text = "Firmware KVM connected — TLS identity verified.";
        }
        catch (Exception ex) { status.Text = UiText.T(ex.Message); canvas.Enabled = false; }
        finally { password = ""; }
    }
    /// <summary>
    /// Returns 0 for unmapped keys, which are left to KeyPress. F keys are consecutive, so F5 gives
    /// 0xffbe + 4 = 0xffc2.
    /// </summary>
    private static uint Symbol(Keys key) => key switch
    {
        >= Keys.F1 and <= Keys.F12 => 0xffbe + (uint)key - (uint)Keys.F1,
        Keys.Back => 0xff08, Keys.Tab => 0xff09, Keys.Enter => 0xff0d, Keys.Escape => 0xff1b,
        Keys.Insert => 0xff63, Keys.Delete => 0xffff, Keys.Home => 0xff50, Keys.End => 0xff57,
        Keys.PageUp => 0xff55, Keys.PageDown => 0xff56, Keys.Left => 0xff51, Keys.Up => 0xff52,
        Keys.Right => 0xff53, Keys.Down => 0xff54, Keys.ShiftKey => 0xffe1, Keys.ControlKey => 0xffe3,
        Keys.Menu => 0xffe9, _ => 0
    };
}
