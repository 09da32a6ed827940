/*
 * Shows a remote computer's screen and, in control mode, forwards local mouse, keyboard and
 * clipboard activity to it. Frame messages arrive on the client's event callback, are merged into
 * a bitmap by the assembler under the canvas frame lock, and trigger a coalesced repaint on the UI
 * thread. Input events go into a queue that a background loop drains and sends one at a time, and
 * a queue fault or send failure ends the session. An optional support menu sends annotation and
 * privacy requests, stores the returned state and polls every two seconds while that state is
 * active. While a tool is active or privacy approval is pending, only "release" input gets
 * through. Closing sets the closed flag first, so late callbacks return early, then completes the
 * queue, unsubscribes and frees frame resources under the lock.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteTix.Shared;
using VelteTix.Shared.Help;
using VelteTix.Shared.Localization;

namespace VelteTix.Viewer;

public sealed class DesktopForm : Form {
    /// <summary>
    /// Windows clipboard-update message; the window receives it only after
    /// AddClipboardFormatListener registers its handle, and WndProc answers it by pushing the
    /// clipboard.
    /// </summary>
    const int WmClipboardUpdate = 0x031D;

    /// <summary>
    /// The canvas sits inside the auto-scrolling panel, so when it takes the full frame size
    /// instead of filling the window the panel supplies scrollbars.
    /// </summary>
    readonly RemoteClient client; readonly Computer computer; readonly ScreenCanvas canvas = new() { Dock = DockStyle.Fill }; readonly Panel scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
    readonly ToolStripStatusLabel status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft }, supportCharge = new() { Visible = false };
    /// <summary>
    /// inputFailed is a 0/1 flag set once through Interlocked.Exchange, so the faulted-queue
    /// teardown runs at most once.
    /// </summary>
    readonly FrameAssembler assembler = new(); readonly DesktopInputQueue inputs = new(256); int inputFailed;
    /// <summary>
    /// displayQueued is a 0/1 guard allowing a single pending UI callback; frameVersion grows with
    /// each applied frame so that callback can detect frames that arrived while it ran.
    /// clipboardSync is read on the event thread in OnEvent and written in UpdateOptions.
    /// </summary>
    int displayQueued; long frameVersion; volatile bool clipboardSync = false;
    /// <summary>
    /// virtualKeys records key values whose press was sent as a "key" event, so only those get a
    /// matching key-up; clipboardSeen is the last text sent or applied and stops clipboard echo.
    /// </summary>
    readonly HashSet<int> virtualKeys = []; string clipboardSeen = ""; DateTime lastMove; readonly ToolStripButton sync, fullKeyboard, fit; readonly ToolStripComboBox monitors, quality, colors; KeyboardCapture? keyboard;
    /// <summary>
    /// generation is pre-incremented for every options message sent.
    /// </summary>
    readonly bool control; volatile bool closed; int generation;
    ToolStripDropDownButton? supportMenu; ToolStripMenuItem? drawTool, textTool, clearTool, pauseInput, privateDisplay, restorePrivacy; System.Windows.Forms.Timer? supportPoll;
    DesktopSupportState supportState = new(DesktopPrivacyMode.Off, DesktopPrivacyNotice.None, false); AnnotationTool annotationTool;
    /// <summary>
    /// supportGate lets one support request run at a time; supportBusy marks a user-started request
    /// in flight and disables the menu meanwhile.
    /// </summary>
    readonly List<AnnotationPoint> stroke = []; AnnotationSurface? strokeSurface; readonly SemaphoreSlim supportGate = new(1); bool supportBusy;
    [DllImport("user32.dll")] static extern bool AddClipboardFormatListener(nint window);
    [DllImport("user32.dll")] static extern bool RemoveClipboardFormatListener(nint window);
    /// <summary>
    /// Fills the normally hidden charge label in the status bar and makes it visible.
    /// </summary>
    internal void SetVisitCharge(string text) { supportCharge.Text = text; supportCharge.Visible = true; }

    public DesktopForm(RemoteClient client, Computer computer, string mode,
        Action<Form, string, string>? registerSession = null) {
        // control is true only for the exact mode string "control"; the title is rebuilt with the
        // same format on language changes.
        this.client = client; this.computer = computer; control = mode == "control"; NativeUi.Setup(this, UiText.F("{0} — {1} — VelteTix", computer.Name, UiText.T(control ? "Full Control" : "View Only")), 1100, 720, false);
        UiText.BindText(this, () => UiText.F("{0} — {1} — VelteTix", computer.Name, UiText.T(control ? "Full Control" : "View Only"))); MinimumSize = new(660, 430); UiText.PreventMirroring(this); UiText.KeepLeftToRight(scroll); UiText.KeepLeftToRight(canvas);
        ToolStrip toolbar = new() { GripStyle = ToolStripGripStyle.Hidden, RenderMode = ToolStripRenderMode.System, ImageScalingSize = new(20, 20) };
        // A borderless window counts as full screen. The toggle passes through Normal so that
        // leaving gives a sizable normal window and entering maximizes with no border.
        AddButton("Full screen", "view", (_, _) => { bool full = FormBorderStyle == FormBorderStyle.None; WindowState = FormWindowState.Normal; FormBorderStyle = full ? FormBorderStyle.Sizable : FormBorderStyle.None; WindowState = full ? FormWindowState.Normal : FormWindowState.Maximized; }, true);
        // Fit changes the capture width sent in options, so it relays out and resends them.
        fit = AddButton("Scale to fit", "view", async (_, _) => { canvas.ScaleToFit = fit.Checked; LayoutCanvas(); await UpdateOptions(); }, true); fit.CheckOnClick = true; fit.Checked = computer.FitToWindow; canvas.ScaleToFit = fit.Checked;
        AddButton("Files", "files", (_, _) => ShowTool(new FileTransferForm(client, computer, false), "files"), control && Right(AccessRights.Transfer));
        AddButton("Chat", "chat", (_, _) => ShowTool(new ChatForm(client, computer, false), "chat"), Right(AccessRights.Chat));
        AddButton("Terminal", "terminal", (_, _) => ShowTool(new TerminalForm(client, computer, false), "terminal"), control && Right(AccessRights.RemoteShell));
        AddButton("Voice", "voice", (_, _) => ShowTool(new VoiceForm(client, computer, false), "voice"), control && Right(AccessRights.Voice));
        AddButton("Ctrl+Alt+Del", "control", async (_, _) => { try { await client.RequestAsync("sas"); } catch (Exception error) { NativeUi.Error(this, error); } }, control && Right(AccessRights.Sas));
        // The click handler is empty because only the Checked state matters; the keyboard capture
        // predicate reads it.
        fullKeyboard = AddButton("Full keyboard", "control", (_, _) => { }, true); fullKeyboard.CheckOnClick = true; fullKeyboard.Enabled = control; fullKeyboard.Checked = computer.FullKeyboard;
        // Checked only when the right is granted. A click pushes the current clipboard, then
        // UpdateOptions refreshes clipboardSync from the new state.
        sync = AddButton("Sync clipboard", "message", async (_, _) => { await PushClipboard(); await UpdateOptions(); }, control && Right(AccessRights.ClipboardSync)); sync.CheckOnClick = true; sync.Checked = computer.SyncClipboard && sync.Enabled;
        AddSupportMenu(toolbar);
        monitors = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 135 }; foreach (MonitorInfo monitor in client.Welcome.Monitors) monitors.Items.Add(monitor.Name); if (monitors.Items.Count > 0) monitors.SelectedIndex = 0;
        // Stored quality maps to a preset: 40 or less is Low, 85 or more is High, anything else is
        // Balanced (70 → Balanced, sent back as 70).
        quality = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 115 }; quality.Items.AddRange(["Low bandwidth", "Balanced", "High quality"]); quality.SelectedIndex = computer.Quality <= 40 ? 0 : computer.Quality >= 85 ? 2 : 1;
        // Any bit depth other than 1, 2, 4, 8 or 16, such as 24 or 32, shows as True color.
        colors = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 }; colors.Items.AddRange(["2 colors", "4 colors", "16 colors", "256 colors", "65K colors", "True color"]); colors.SelectedIndex = computer.ColorBits switch { 1 => 0, 2 => 1, 4 => 2, 8 => 3, 16 => 4, _ => 5 };
        toolbar.Items.Add(new ToolStripSeparator()); toolbar.Items.Add(monitors); toolbar.Items.Add(quality); toolbar.Items.Add(colors); UiText.BindItems(quality.ComboBox); UiText.BindItems(colors.ComboBox);
        // Changing the language relabels the items and raises SelectedIndexChanged; the guard
        // keeps that from resending options.
        monitors.SelectedIndexChanged += async (_, _) => { if (!UiText.IsApplyingLanguage) await UpdateOptions(); }; quality.SelectedIndexChanged += async (_, _) => { if (!UiText.IsApplyingLanguage) await UpdateOptions(); }; colors.SelectedIndexChanged += async (_, _) => { if (!UiText.IsApplyingLanguage) await UpdateOptions(); };
        StatusStrip strip = new(); status.Text = UiText.F("{0} | TLS encrypted | {1}", computer.Endpoint, UiText.T(control ? "Click remote screen to control. Click toolbar to release focus." : "View Only")); strip.Items.Add(status); strip.Items.Add(supportCharge);
        scroll.Controls.Add(canvas); Controls.Add(scroll); Controls.Add(toolbar); Controls.Add(strip);
        // Moves are sent only while the canvas has focus, at most one per 16 ms, and only when
        // Normalize maps the point into the image (null outside it).
        canvas.MouseMove += (_, e) => { if (SupportMouseMove(e)) return; if (control && canvas.Focused && DateTime.UtcNow - lastMove > TimeSpan.FromMilliseconds(16) && canvas.Normalize(e.Location) is var p and not null) { lastMove = DateTime.UtcNow; Queue(new("move", p.Value.X, p.Value.Y, 0, false)); } };
        // Capture keeps MouseUp coming to the canvas even when the button is released outside it;
        // buttons other than left, right and middle are sent as -1.
        canvas.MouseDown += (_, e) => { if (SupportMouseDown(e)) return; if (control && canvas.Normalize(e.Location) is var p and not null) { canvas.Focus(); canvas.Capture = true; Queue(new("button", p.Value.X, p.Value.Y, ButtonCode(e.Button), true)); } };
        // If the release point falls outside the image, a general release is sent instead so the
        // remote button is not left held.
        canvas.MouseUp += (_, e) => { if (SupportMouseUp(e)) return; if (!control) return; canvas.Capture = false; if (canvas.Normalize(e.Location) is var p and not null) Queue(new("button", p.Value.X, p.Value.Y, ButtonCode(e.Button), false)); else Release(); };
        canvas.MouseWheel += (_, e) => { if (control && canvas.Focused) Queue(new("wheel", 0, 0, e.Delta)); };
        // While annotating, Esc ends the tool and every key is swallowed. Otherwise modifier
        // combos, lock and modifier keys, control keys below 32 (Enter 13, Backspace 8, Esc 27),
        // F1–F24, PageUp through Down, Insert and Delete go as virtual keys. All other keys are
        // left to KeyPress as text.
        canvas.KeyDown += (_, e) => { if (Annotating) { if (e.KeyCode == Keys.Escape) SelectTool(AnnotationTool.None); e.SuppressKeyPress = true; return; } if (!control) return; bool specific = e.Control || e.Alt || e.KeyCode is Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.CapsLock or Keys.NumLock or Keys.Scroll; bool navigation = e.KeyValue < 32 || (e.KeyCode is >= Keys.F1 and <= Keys.F24) || e.KeyCode is >= Keys.PageUp and <= Keys.Down || e.KeyCode is Keys.Insert or Keys.Delete; if (specific || navigation) { virtualKeys.Add(e.KeyValue); e.SuppressKeyPress = true; Queue(new("key", 0, 0, e.KeyValue, true)); } };
        // Only keys recorded at KeyDown send a key-up, so keys that were sent as text produce no
        // stray release.
        canvas.KeyUp += (_, e) => { if (control && virtualKeys.Remove(e.KeyValue)) { e.SuppressKeyPress = true; Queue(new("key", 0, 0, e.KeyValue, false)); } };
        // Printable characters go as text, so the local keyboard layout decides what is typed
        // remotely.
        canvas.KeyPress += (_, e) => { if (control && !char.IsControl(e.KeyChar)) { e.Handled = true; Queue(new("text", 0, 0, 0, false, e.KeyChar.ToString())); } };
        // Losing mouse capture drops an ink draft. Losing focus, deactivating or hiding all call
        // Release so nothing stays held remotely.
        canvas.MouseCaptureChanged += (_, _) => { if (!canvas.Capture) CancelInkDraft(); }; canvas.LostFocus += (_, _) => Release(); Deactivate += (_, _) => Release(); VisibleChanged += (_, _) => { if (!Visible) Release(); };
        // The handle exists by Shown, so clipboard listening and low-level keyboard capture start
        // here. The capture predicate only acts while the canvas is focused and no tool or
        // approval is blocking input. If capture setup fails, Full keyboard is disabled and the
        // error is shown.
        client.Event += OnEvent; client.Disconnected += OnDisconnected; Shown += async (_, _) => { if (control) { AddClipboardFormatListener(Handle); try { keyboard = new(() => !closed && !Annotating && !WaitingForPrivacyApproval && fullKeyboard.Checked && ContainsFocus && canvas.Focused, Queue); } catch (Exception error) { fullKeyboard.Enabled = false; status.Text = UiText.T(error.Message); } } _ = Task.Run(SendInput); LayoutCanvas(); await PushClipboard(); await UpdateOptions(); };
        // closed is set first so other handlers return early. Completing the queue ends the
        // SendInput loop. The frame is cleared and the assembler disposed under the frame lock,
        // which OnEvent also holds while it checks closed.
        FormClosed += async (_, _) => { closed = true; EndSupportTools(); keyboard?.Dispose(); if (control) RemoveClipboardFormatListener(Handle); inputs.Complete(); client.Event -= OnEvent; client.Disconnected -= OnDisconnected; await client.DisposeAsync(); lock (canvas.FrameLock) { canvas.Frame = null; assembler.Dispose(); } };

        // True when any bit of the given right is present in the rights granted at welcome.
        bool Right(AccessRights value) => (client.Welcome.Rights & value) != 0;
        // Registers the tool window with the caller, when a callback was given, before showing it
        // owned by this form.
        void ShowTool(Form tool, string kind) { registerSession?.Invoke(tool, computer.Name, kind); tool.Show(this); }
        ToolStripButton AddButton(string text, string glyph, EventHandler action, bool enabled = true) { ToolStripButton button = new(text, NativeUi.Glyph(glyph, 20)) { Enabled = enabled }; button.Click += action; toolbar.Items.Add(button); return button; }
    }
    /// <summary>
    /// Left, right and middle map to 0, 1 and 2; every other button maps to -1.
    /// </summary>
    static int ButtonCode(MouseButtons value) => value switch { MouseButtons.Left => 0, MouseButtons.Right => 1, MouseButtons.Middle => 2, _ => -1 };
    /// <summary>
    /// Every input event passes through here; events are dropped outside control mode, after
    /// closing, or once the queue has failed.
    /// </summary>
    void Queue(InputEvent input) {
        if (!control || closed || Volatile.Read(ref inputFailed) != 0) return;
        // A "release" still passes during annotation or pending approval so held keys and buttons
        // can be let go.
        if (input.Kind != "release" && (Annotating || WaitingForPrivacyApproval)) return;
        // A refused write on a queue that is not faulted just drops the event; a faulted queue
        // starts the teardown once.
        if (!inputs.TryWrite(input) && inputs.IsFaulted && Interlocked.Exchange(ref inputFailed, 1) == 0)
            _ = EndFaultedInputAsync();
    }
    async Task EndFaultedInputAsync() {
        // Makes one best-effort attempt to release held input, limited to one second, and ignores
        // any error before ending the session.
        try { using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(1)); await client.SendAsync("input", new InputEvent("release", 0, 0, 0), token: timeout.Token); } catch { }
        OnDisconnected("Connection closed."); await client.DisposeAsync();
    }
    /// <summary>
    /// Sends queued events one at a time in order, each with a five-second limit; the loop ends
    /// when FormClosed completes the queue.
    /// </summary>
    async Task SendInput() {
        try {
            await foreach (InputEvent input in inputs.ReadAllAsync()) {
                if (closed || inputs.IsFaulted) break;
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
                await client.SendAsync("input", input, token: timeout.Token);
            }
        } catch (Exception error) { if (!closed) { OnDisconnected(error.Message); await client.DisposeAsync(); } }
    }
    /// <summary>
    /// Ends an ink draft, drops capture and forgets tracked keys, then sends "release", which Queue
    /// lets through even while a tool is active.
    /// </summary>
    void Release() { CancelInkDraft(); canvas.Capture = false; virtualKeys.Clear(); if (control) Queue(new("release", 0, 0, 0)); }
    async Task UpdateOptions() {
        // Without a selected monitor, such as when the remote reports none, no options are sent.
        if (closed || !IsHandleCreated || monitors.SelectedIndex < 0) return;
        try {
            clipboardSync = sync.Checked && sync.Enabled; int monitor = monitors.SelectedIndex;
            // With fit on, Low asks for width 1280 and the other presets for 1920; with fit off,
            // it asks for the monitor's own width.
            int width = fit.Checked ? quality.SelectedIndex == 0 ? 1280 : 1920 : client.Welcome.Monitors[monitor].Width;
            // Quality index maps 0→35, 2→90, otherwise 70. Frame rate is clamped to 1..60 (0 → 1,
            // 120 → 60), and the color index maps back to bits, with the last entry giving 24.
            await client.SendAsync("options", new DesktopOptions(monitor, quality.SelectedIndex switch { 0 => 35, 2 => 90, _ => 70 }, width, Math.Clamp(computer.FrameRate, 1, 60), sync.Checked && sync.Enabled, colors.SelectedIndex switch { 0 => 1, 1 => 2, 2 => 4, 3 => 8, 4 => 16, _ => 24 }, ++generation, true));
        } catch (Exception error) { if (!closed) status.Text = UiText.T(error.Message); }
    }
    /// <summary>
    /// The frame size is read under the lock because frames are replaced off the UI thread; without
    /// fit, the canvas takes that exact size.
    /// </summary>
    void LayoutCanvas() { canvas.Dock = fit.Checked ? DockStyle.Fill : DockStyle.None; canvas.ScaleToFit = fit.Checked; Size? size; lock (canvas.FrameLock) size = canvas.Frame?.Size; if (!fit.Checked && size is not null) canvas.Size = size.Value; canvas.Invalidate(); }
    /// <summary>
    /// CompareExchange allows only one pending callback. The callback notes frameVersion, lays out,
    /// clears the flag, and queues itself again if a newer frame came in meanwhile. BeginInvoke
    /// throws InvalidOperationException without a handle, so the flag is reset there.
    /// </summary>
    void QueueDisplay() { if (!closed && IsHandleCreated && Interlocked.CompareExchange(ref displayQueued, 1, 0) == 0) try { BeginInvoke(() => { long first = Interlocked.Read(ref frameVersion); try { if (!closed) LayoutCanvas(); } finally { Interlocked.Exchange(ref displayQueued, 0); } if (!closed && first != Interlocked.Read(ref frameVersion)) QueueDisplay(); }); } catch (InvalidOperationException) { Interlocked.Exchange(ref displayQueued, 0); } }
    /// <summary>
    /// Callbacks queued to a destroyed handle never run, so the flag is cleared; otherwise no
    /// repaint could ever be queued again.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e) { Interlocked.Exchange(ref displayQueued, 0); base.OnHandleDestroyed(e); }
    /// <summary>
    /// A recreated handle repaints at once if any frame has already been applied.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); if (!closed && Interlocked.Read(ref frameVersion) > 0) QueueDisplay(); }
    void OnEvent(Message message) {
        if (closed) return;
        // Clipboard text is applied only in control mode with sync on; a missing text value counts
        // as empty.
        if (message.Type == "clipboard" && control && clipboardSync) {
            string text = message.Data.GetProperty("text").GetString() ?? ""; if (InvokeRequired) BeginInvoke(ApplyClipboard); else ApplyClipboard(); return;
            // Recording the text before setting it makes the resulting clipboard-update message
            // find it in clipboardSeen, so it is not pushed back. Empty text clears the clipboard,
            // and a locked clipboard (ExternalException) is ignored.
            void ApplyClipboard() { if (closed || text == clipboardSeen) return; clipboardSeen = text; try { if (text.Length == 0) Clipboard.Clear(); else Clipboard.SetText(text); } catch (ExternalException) { } }
        }
        if (message.Type != "frame" || message.Bytes == null) return; FrameInfo info = message.Read<FrameInfo>();
        lock (canvas.FrameLock) {
            // Until a bitmap exists, only key frames are applied; earlier delta frames are
            // dropped.
            if (closed || assembler.Bitmap is null && !info.KeyFrame) return;
            assembler.Apply(info, message.Bytes);
            canvas.Frame = assembler.Bitmap;
            // The annotation surface comes from the same frame info, so clicks map onto the frame
            // being shown.
            canvas.Surface = AnnotationSurface.FromFrame(info);
            Interlocked.Increment(ref frameVersion);
        }
        QueueDisplay();
        // Only sequence numbers above zero are acknowledged.
        if (info.Sequence > 0) _ = AcknowledgeFrameAsync(info.Sequence);
    }
    async Task AcknowledgeFrameAsync(long sequence) {
        // A failed or timed-out acknowledgement is treated as a lost connection.
        try { using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5)); await client.SendAsync("frame.ack", new { sequence }, token: timeout.Token).ConfigureAwait(false); }
        catch (Exception error) { if (!closed) { OnDisconnected(error.Message); await client.DisposeAsync().ConfigureAwait(false); } }
    }
    /// <summary>
    /// Non-text clipboard content sends an empty string. Text over 100000 characters, or equal to
    /// the last seen text, is not sent. Clipboard access errors are ignored.
    /// </summary>
    async Task PushClipboard() { if (closed || !control || !sync.Checked || !sync.Enabled) return; try { string text = Clipboard.ContainsText() ? Clipboard.GetText() : ""; if (text.Length > 100000 || text == clipboardSeen) return; clipboardSeen = text; await client.SendAsync("clipboard.set", new { text }); } catch (Exception error) when (error is ExternalException or IOException or ObjectDisposedException) { } }
    /// <summary>
    /// The message is passed to the base handler first; the push then runs without being awaited.
    /// </summary>
    protected override void WndProc(ref System.Windows.Forms.Message message) { bool update = message.Msg == WmClipboardUpdate; base.WndProc(ref message); if (update) _ = PushClipboard(); }
    /// <summary>
    /// Marshals to the UI thread, ends support tools and disables the canvas; a missing handle
    /// (InvalidOperationException) is ignored.
    /// </summary>
    void OnDisconnected(string reason) { if (!closed && IsHandleCreated) try { BeginInvoke(() => { EndSupportTools(); canvas.Enabled = false; status.Text = UiText.F("Disconnected: {0}", UiText.T(reason)); }); } catch (InvalidOperationException) { } }

    bool Annotating => annotationTool != AnnotationTool.None;
    bool WaitingForPrivacyApproval => supportState.Notice == DesktopPrivacyNotice.PendingApproval;

    void AddSupportMenu(ToolStrip toolbar) {
        // The support menu exists only in control mode with the screen-control right; otherwise
        // every support field stays null.
        if (!control || !client.Welcome.Rights.HasFlag(AccessRights.ScreenControl)) return;
        supportMenu = new("Support tools", NativeUi.Glyph("control", 20)) { Enabled = client.Welcome.DesktopSupportVersion >= 1 };
        toolbar.Items.Add(supportMenu);
        // A remote reporting version below 1 gets a disabled menu with no items and no poll timer;
        // drawTool then stays null, so RefreshSupportMenu does nothing.
        if (!supportMenu.Enabled) { supportMenu.ToolTipText = UiText.T("Update the remote Server to use support tools."); return; }

        // Choosing the active tool again turns it off.
        drawTool = MenuItem("Draw", (_, _) => SelectTool(annotationTool == AnnotationTool.Draw ? AnnotationTool.None : AnnotationTool.Draw));
        textTool = MenuItem("Write a note", (_, _) => SelectTool(annotationTool == AnnotationTool.Text ? AnnotationTool.None : AnnotationTool.Text));
        clearTool = MenuItem("Clear annotations", async (_, _) => { CancelInkDraft(); await SupportRequest("support.annotation", new DesktopAnnotation(AnnotationKind.Clear, null, null, null)); });
        supportMenu.DropDownItems.Add(new ToolStripSeparator());
        pauseInput = MenuItem("Pause keyboard and mouse", async (_, _) => await TogglePrivacy(DesktopPrivacyMode.InputPaused));
        privateDisplay = MenuItem("Blank screen and pause input", async (_, _) => await TogglePrivacy(DesktopPrivacyMode.PrivateDisplay));
        restorePrivacy = MenuItem("Restore screen and input", async (_, _) => await TogglePrivacy(DesktopPrivacyMode.Off));
        supportMenu.DropDownItems.Add(new ToolStripSeparator());
        MenuItem("User guide...", (_, _) => AppHelp.Show(this, "Viewer", "support-tools"));

        // A new Windows Forms timer starts disabled; UpdateSupportState turns it on only while
        // there is state to follow.
        supportPoll = new() { Interval = 2000 };
        supportPoll.Tick += async (_, _) => await SupportRequest("support.status");
        RefreshSupportMenu();
    }

    void RefreshSupportMenu() {
        if (drawTool is null) return;
        // Actions are offered only while connected and while no user-started request is in flight.
        bool available = client.IsConnected && !supportBusy;
        drawTool.Checked = annotationTool == AnnotationTool.Draw;
        textTool!.Checked = annotationTool == AnnotationTool.Text;
        drawTool.Enabled = textTool.Enabled = available && !WaitingForPrivacyApproval;
        clearTool!.Enabled = available && supportState.HasAnnotations;
        // Pause shows checked in both active modes because the private display also pauses input;
        // it is disabled while the private display is on.
        pauseInput!.Checked = supportState.Mode != DesktopPrivacyMode.Off;
        privateDisplay!.Checked = supportState.Mode == DesktopPrivacyMode.PrivateDisplay;
        privateDisplay.Enabled = available && !WaitingForPrivacyApproval;
        pauseInput.Enabled = privateDisplay.Enabled && supportState.Mode != DesktopPrivacyMode.PrivateDisplay;
        // Restore stays available during pending approval so the request can be withdrawn.
        restorePrivacy!.Enabled = available && (WaitingForPrivacyApproval || supportState.Mode != DesktopPrivacyMode.Off);
    }

    void SelectTool(AnnotationTool tool) {
        // Release runs before the tool changes, while Queue still accepts the release, so held
        // input is let go.
        Release();
        annotationTool = tool;
        canvas.Cursor = tool == AnnotationTool.None ? Cursors.Default : Cursors.Cross;
        RefreshSupportMenu();
        status.Text = UiText.T(tool switch {
            AnnotationTool.Draw => "Drag to draw. Press Esc to finish.",
            AnnotationTool.Text => "Click the remote screen to place a note.",
            _ => "Click remote screen to control. Click toolbar to release focus."
        });
    }

    async Task TogglePrivacy(DesktopPrivacyMode mode) {
        if (Annotating) SelectTool(AnnotationTool.None);
        Release();
        // Choosing the active mode asks for Off. With InputPaused active, Pause gives Off and
        // Blank gives PrivateDisplay.
        DesktopPrivacyMode requested = supportState.Mode == mode ? DesktopPrivacyMode.Off : mode;
        await SupportRequest("support.privacy", new DesktopPrivacyRequest(requested));
    }

    async Task SupportRequest(string request, object? data = null) {
        if (closed || !client.IsConnected) return;
        bool polling = request == "support.status";
        if (polling) {
            // A poll gives up at once if another request holds the gate; user requests wait for
            // it.
            if (!await supportGate.WaitAsync(0)) return;
        } else {
            await supportGate.WaitAsync();
        }
        try {
            // Checked again because the wait may have outlasted the connection or the form.
            if (closed || !client.IsConnected) return;
            // Only user requests mark the menu busy. A poll runs only when the gate was free, so
            // clearing supportBusy in finally cannot cut short a user request.
            if (!polling) { supportBusy = true; RefreshSupportMenu(); }
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
            Message response = await client.RequestAsync(request, data, token: timeout.Token);
            if (closed || !client.IsConnected) return;
            UpdateSupportState(response.Read<DesktopSupportState>());
        } catch (Exception error) when (error is IOException or InvalidOperationException or OperationCanceledException or TimeoutException) {
            if (!closed && client.IsConnected) status.Text = UiText.T(error.Message);
        } finally {
            supportBusy = false;
            supportGate.Release();
            if (!closed) RefreshSupportMenu();
        }
    }

    void UpdateSupportState(DesktopSupportState next) {
        DesktopSupportState previous = supportState;
        supportState = next;
        if (supportPoll is not null)
            supportPoll.Enabled = next.Mode != DesktopPrivacyMode.Off || next.HasAnnotations || WaitingForPrivacyApproval;
        // The status text changes only when the mode or notice differs from the previous state.
        if (next.Mode == previous.Mode && next.Notice == previous.Notice) return;
        // With no notice, the message follows the mode; Off yields null and leaves the status
        // unchanged.
        string? message = next.Notice switch {
            DesktopPrivacyNotice.PendingApproval => "Waiting for local approval.",
            DesktopPrivacyNotice.Rejected => "Privacy was declined or timed out.",
            DesktopPrivacyNotice.Restored => "Remote screen and input restored.",
            DesktopPrivacyNotice.Unavailable => "Support tools require an unlocked Windows desktop.",
            DesktopPrivacyNotice.Unsupported => "This Windows display cannot use the privacy screen.",
            DesktopPrivacyNotice.Conflict => "Another support session is using these tools.",
            _ => next.Mode == DesktopPrivacyMode.PrivateDisplay ? "Blank screen and pause input"
                 : next.Mode == DesktopPrivacyMode.InputPaused ? "Pause keyboard and mouse" : null
        };
        if (message is not null) status.Text = UiText.T(message);
    }

    bool SupportMouseDown(MouseEventArgs e) {
        if (!Annotating) return false;
        // While annotating, every press is consumed; non-left buttons, a busy menu or a point off
        // the frame do nothing.
        if (e.Button != MouseButtons.Left || supportBusy || canvas.AnnotationAt(e.Location) is not var (surface, point)) return true;
        if (annotationTool == AnnotationTool.Text) {
            using ScreenNoteDialog dialog = new();
            if (dialog.ShowDialog(this) == DialogResult.OK)
                _ = SupportRequest("support.annotation", new DesktopAnnotation(AnnotationKind.Text, surface, [point], dialog.Note));
            return true;
        }
        // Starts a stroke on the surface under the press, with capture so the drag keeps
        // reporting.
        canvas.Focus();
        strokeSurface = surface;
        stroke.Add(point);
        canvas.Capture = true;
        PreviewStroke();
        return true;
    }

    bool SupportMouseMove(MouseEventArgs e) {
        if (!Annotating) return false;
        // Points are added only while they stay on the surface where the stroke began.
        if (strokeSurface is not null && canvas.AnnotationAt(e.Location) is var (surface, point) && surface == strokeSurface) { AddStrokePoint(point); PreviewStroke(); }
        return true;
    }

    bool SupportMouseUp(MouseEventArgs e) {
        if (!Annotating) return false;
        if (strokeSurface is null || e.Button != MouseButtons.Left) return true;
        if (canvas.AnnotationAt(e.Location) is var (surface, point) && surface == strokeSurface) AddStrokePoint(point);
        // The points are copied before CancelInkDraft clears the list.
        DesktopAnnotation annotation = new(AnnotationKind.Ink, strokeSurface, [.. stroke], null);
        CancelInkDraft(); canvas.Capture = false; _ = SupportRequest("support.annotation", annotation);
        return true;
    }

    void AddStrokePoint(AnnotationPoint point) {
        // A point equal to the previous one is skipped.
        if (stroke[^1] == point) return;
        // At 192 points, odd indices from 189 down to 1 are removed, keeping the first and last
        // points: 96 go, leaving 96 before the new point makes 97. Removing from the high end
        // keeps the remaining indices valid.
        if (stroke.Count == 192) for (int index = stroke.Count - 2; index > 0; index -= 2) stroke.RemoveAt(index);
        stroke.Add(point);
    }

    /// <summary>
    /// The draft gets its own copy of the points, so later additions don't change it until the next
    /// preview.
    /// </summary>
    void PreviewStroke() { canvas.Draft = new(AnnotationKind.Ink, strokeSurface!, [.. stroke], null); canvas.Invalidate(); }

    void CancelInkDraft() {
        // Does nothing unless a stroke is in progress.
        if (strokeSurface is null) return;
        strokeSurface = null; stroke.Clear(); canvas.Draft = null; canvas.Invalidate();
    }

    /// <summary>
    /// Stops and frees polling, disables the menu, drops any draft and leaves annotation mode.
    /// </summary>
    void EndSupportTools() { supportPoll?.Dispose(); supportPoll = null; if (supportMenu is not null) supportMenu.Enabled = false; CancelInkDraft(); annotationTool = AnnotationTool.None; }

    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message message, Keys keyData) {
        // Handles Esc here, before it reaches the focused control, even when the canvas does not
        // have focus.
        if (Annotating && keyData == Keys.Escape) { SelectTool(AnnotationTool.None); return true; }
        return base.ProcessCmdKey(ref message, keyData);
    }

    enum AnnotationTool { None, Draw, Text }

    /// <summary>
    /// Requires supportMenu to exist; adds a menu item with the click handler under it.
    /// </summary>
    ToolStripMenuItem MenuItem(string label, EventHandler action) { ToolStripMenuItem item = new(label); item.Click += action; supportMenu!.DropDownItems.Add(item); return item; }

    /// <summary>
    /// Modal prompt for a short note; Note returns the normalized text.
    /// </summary>
    sealed class ScreenNoteDialog : Form
    {
        readonly TextBox input;

        internal ScreenNoteDialog()
        {
            // Notes are limited to 240 characters as typed.
            input = new TextBox { Dock = DockStyle.Fill, Multiline = true, MaxLength = 240, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical };
            NativeUi.Setup(this, "Write a note", 460, 200, true);
            StartPosition = FormStartPosition.CenterParent;
            Label explanation = new() { Dock = DockStyle.Top, Height = 34, Text = "The note appears over the remote desktop." };
            FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft };
            Button cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            Button add = new() { Text = "OK", DialogResult = DialogResult.OK, Enabled = false, AutoSize = true };
            // OK is enabled only when the normalized note is not empty and has at most three line
            // breaks, so four lines at most.
            input.TextChanged += (_, _) => add.Enabled = Note.Length > 0 && Note.Count(value => value == '\n') < 4;
            buttons.Controls.Add(add); buttons.Controls.Add(cancel);
            Controls.Add(input); Controls.Add(explanation); Controls.Add(buttons);
            // AcceptsReturn lets Enter start a new line and no accept button is set, so only Esc
            // closes without a click.
            CancelButton = cancel; ActiveControl = input;
        }

        /// <summary>
        /// CRLF and lone CR become LF, tabs become spaces, and the ends are trimmed: "a\r\nb\t"
        /// gives "a\nb".
        /// </summary>
        internal string Note => input.Text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Replace('\t', ' ').Trim();
    }
}
