/*
 * Shows the remote screen and captures keys for it. ScreenCanvas draws the latest frame scaled to
 * fit with its aspect ratio kept, turns control points into fractions of the drawn image for
 * annotations, and paints a draft annotation on top, reading shared state under FrameLock.
 * KeyboardCapture installs a global low-level keyboard hook. While the session is active, it
 * swallows system shortcuts locally and hands them to a sender as key events.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using VelteTix.Shared.Localization;
namespace VelteTix.Viewer;

internal sealed class ScreenCanvas : Control
{
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)] public Bitmap? Frame { get; set; }
    internal AnnotationSurface? Surface;
    internal DesktopAnnotation? Draft;
    /// <summary>
    /// Monitor locks are reentrant, so Normalize can call Destination while AnnotationAt already
    /// holds this lock.
    /// </summary>
    internal object FrameLock { get; } = new();
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)] public bool ScaleToFit { get; set; } = true;
    public ScreenCanvas()
    {
        DoubleBuffered = true;
        BackColor = Color.Black;
        TabStop = true;
        SetStyle(ControlStyles.Selectable, true);
    }
    /// <summary>
    /// Returning true for every key stops Tab, arrows and similar keys from moving focus, so they
    /// reach the key handlers.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => true;

    private RectangleF Destination()
    {
        lock (FrameLock)
        {
            if (Frame is null) return RectangleF.Empty;
            if (!ScaleToFit) return new RectangleF(0, 0, Frame.Width, Frame.Height);
            // The smaller ratio fits both sides, leaving bars on the other axis. For example, a
            // 1920x1080 frame in a 960x720 control gives min(0.5, 0.667) = 0.5, which draws
            // 960x540 at y = 90.
            var ratio = Math.Min(Width / (float)Frame.Width, Height / (float)Frame.Height);
            var width = Frame.Width * ratio;
            var height = Frame.Height * ratio;
            return new RectangleF((Width - width) / 2, (Height - height) / 2, width, height);
        }
    }

    public (double X, double Y)? Normalize(Point point)
    {
        var destination = Destination();
        // A zero width covers a missing frame. Contains excludes the right and bottom edges, so
        // both results fall in [0, 1).
        if (destination.Width == 0 || !destination.Contains(point)) return null;
        return ((point.X - destination.X) / destination.Width, (point.Y - destination.Y) / destination.Height);
    }

    internal (AnnotationSurface Surface, AnnotationPoint Point)? AnnotationAt(Point point)
    {
        lock (FrameLock)
        {
            // Surface and the coordinates are read under one lock, so the pair matches the same
            // frame state.
            if (Surface is not null && Normalize(point) is var coords and not null)
                return (Surface, new AnnotationPoint((float)coords.Value.X, (float)coords.Value.Y));
            return null;
        }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        lock (FrameLock)
        {
            if (Frame is null) { TextRenderer.DrawText(e.Graphics, UiText.T("Waiting for remote screen..."), Font, ClientRectangle, Color.Silver, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); return; }
            var destination = Destination();
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            e.Graphics.DrawImage(Frame, destination);
            // The draft is drawn only while its surface equals the current one, so ink for another
            // surface is not shown over this frame.
            if (Draft is { } draft && draft.Surface == Surface) SupportInk.Paint(e.Graphics, destination, draft);
        }
    }
}

/// Low-level keyboard hook that forwards the Windows key, Alt combinations and Ctrl+Escape to the remote session.
internal sealed class KeyboardCapture : IDisposable
{
    private const int HcAction = 0, WmKeyDown = 0x100, WmSysKeyDown = 0x104, WmKeyUp = 0x101, WmSysKeyUp = 0x105;
    private const uint Injected = 0x10, Alt = 0x20;
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int kind, Hook callback, nint module, uint thread);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    private readonly Hook callback;
    private readonly nint handle;
    private bool windowsDown;
    public KeyboardCapture(Func<bool> active, Action<InputEvent> send)
    {
        callback = (code, message, pointer) =>
        {
            // A negative code must go straight to the next hook. Leaving the branch also clears
            // windowsDown, so a held Windows key does not carry over.
            if (code >= HcAction && active())
            {
                var data = Marshal.PtrToStructure<KeyData>(pointer);
                // Skipping injected events avoids capturing keystrokes that software synthesized.
                if ((data.Flags & Injected) == 0)
                {
                    var down = message == WmKeyDown || message == WmSysKeyDown;
                    var up = message == WmKeyUp || message == WmSysKeyUp;
                    var windows = data.Key is 0x5b or 0x5c;
                    // && binds tighter than ||, so the key must be a Windows key, or be pressed
                    // while a Windows key is held, or be Alt+Tab/Esc/F4, or be Esc while Ctrl is
                    // down. The message must also be a key down or key up.
                    if ((windows || windowsDown || (data.Flags & Alt) != 0 && data.Key is 0x9 or 0x1b or 0x73 || data.Key == 0x1b && GetAsyncKeyState(0x11) < 0) && (down || up))
                    {
                        if (windows) windowsDown = down;
                        send(new InputEvent("key", 0, 0, (int)data.Key, down, null));
                        // A nonzero return keeps the key from the local system.
                        return 1;
                    }
                }
            }
            else windowsDown = false;
            return CallNextHookEx(handle, code, message, pointer);
        };
        // Hook kind 13 is WH_KEYBOARD_LL, and thread 0 makes it global. Win32Exception reads the
        // error saved by SetLastError.
        handle = SetWindowsHookEx(13, callback, 0, 0);
        if (handle == 0) throw new Win32Exception();
    }
    /// <summary>
    /// The native hook holds a pointer to the delegate, which must stay reachable until it is
    /// unhooked.
    /// </summary>
    public void Dispose() { if (handle != 0) UnhookWindowsHookEx(handle); GC.KeepAlive(callback); }
    /// <summary>
    /// The field order mirrors KBDLLHOOKSTRUCT, which PtrToStructure relies on.
    /// </summary>
    private struct KeyData { public uint Key, Scan, Flags, Time; public nuint Extra; }
    private delegate nint Hook(int code, nint message, nint data);
}
