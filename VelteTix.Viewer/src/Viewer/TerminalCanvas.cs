/*
 * Parses incoming text one character at a time through a small state machine, writing printable
 * characters into an array of line strings and acting on cursor-movement, erase and
 * alternate-screen control sequences. Columns and Rows are recomputed from the control's size on
 * every read, so all cursor limits follow resizing. OnPaint draws the visible rows on a 9 by 18
 * pixel cell grid, plus an underline cursor that a 500 ms timer blinks. Keystrokes become byte
 * sequences passed to the Send delegate, and the control disables itself if Send throws.
 */
using System.Text;

namespace VelteTix.Viewer;

/// <summary>
/// Compact VT100/xterm screen emulator that renders a line buffer.
/// </summary>
internal sealed class TerminalCanvas : Control
{
    private readonly string[] lines = new string[120];
    private readonly StringBuilder sequence = new();
    private readonly System.Windows.Forms.Timer cursorTimer = new() { Interval = 500 };
    /// <summary>
    /// state is 0 for plain text, 1 after ESC, 2 while collecting CSI parameters, 3 inside an OSC
    /// string, and 4 after ESC inside OSC.
    /// </summary>
    private int x, y, savedX, savedY, state;
    private bool cursorVisible = true;
    /// <summary>
    /// Uses 9-pixel cells, so a width of 720 gives 80 columns, and a width of 100 is clamped up to
    /// 20.
    /// </summary>
    public int Columns => Math.Clamp(Width / 9, 20, 300);
    public int Rows => Math.Clamp(Height / 18, 5, 120);
    public Func<byte[], Task>? Send;
    public TerminalCanvas()
    {
        Font = new Font("Consolas", 11);
        ForeColor = Color.Gainsboro;
        BackColor = Color.Black;
        DoubleBuffered = true;
        TabStop = true;
        SetStyle(ControlStyles.Selectable, true);
        Array.Fill(lines, "");
        cursorTimer.Tick += (_, _) => { cursorVisible = !cursorVisible; Invalidate(); };
        cursorTimer.Start();
    }
    /// <summary>
    /// Returning true for every key sends arrows and Tab to OnKeyDown instead of letting them move
    /// focus.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => true;
    public void Feed(string value)
    {
        foreach (var c in value) switch (state)
        {
            // OSC text is discarded until BEL, or until ESC followed by a backslash; an ESC
            // followed by anything else returns to discarding.
            case 3: state = c == '\a' ? 0 : c == '\u001b' ? 4 : 3; break;
            case 4: state = c == '\\' ? 0 : 3; break;
            case 1: // escape
                if (c == '[') { state = 2; sequence.Clear(); }
                else if (c == ']') state = 3;
                else
                { 
                    // ESC 7 and ESC 8 save and restore the cursor; any other character after ESC
                    // is dropped.
                    if (c == '7') { savedX = x; savedY = y; }
                    if (c == '8') { x = savedX; y = savedY; } 
                    state = 0; 
                }
                break;
            case 2:
                // A character from '@' to '~' ends the CSI sequence; earlier characters are
                // collected up to 120, and a longer sequence is abandoned.
                if (c is >= '@' and <= '~')
                {
                    Csi(c, sequence.ToString()); state = 0;
                }
                else if (sequence.Length < 120) sequence.Append(c);
                else state = 0;
                break;
            default:
                if (c == '\u001b') state = 1;
                else if (c == '\r') x = 0;
                else if (c == '\n') NewLine();
                else if (c == '\b') x = Math.Max(0, x - 1);
                else if (c == '\t') x = Math.Min(Columns - 1, ((x / 8) + 1) * 8);
                else if (c == '\a' || c == char.MinValue) { }
                else if (c >= ' ')
                {
                    // Wrapping is deferred: writing in the last column leaves x equal to Columns,
                    // and the next printable character wraps first.
                    if (x >= Columns) { x = 0; NewLine(); }
                    // Pads with spaces so index x exists; "ab" with x=4 becomes "ab   ", and index
                    // 4 is replaced.
                    var t = lines[y].PadRight(x + 1);
                    lines[y] = t[..x] + c + t[(x + 1)..];
                    x++;
                }
                break;
        }
        Invalidate();
    }
    private void NewLine()
    {
        y++;
        if (y < Rows) return;
        for (var i = 1; i < Rows; i++) lines[i - 1] = lines[i];
        lines[Rows - 1] = "";
        y = Rows - 1;
    }
    private void Csi(char command, string raw)
    {
        var privateMode = raw.StartsWith('?');
        var parts = raw.TrimStart('?').Split(';');
        // A missing or non-numeric parameter gives the fallback, so "5;" yields Param(0)=5 and
        // Param(1)=1.
        int Param(int index, int fallback = 1) => index < parts.Length && int.TryParse(parts[index], out var value) ? value : fallback;
        switch (command)
        {
            case 'A': y = Math.Max(0, y - Math.Max(1, Param(0))); break;
            case 'B': y = Math.Min(Rows - 1, y + Math.Max(1, Param(0))); break;
            case 'C': x = Math.Min(Columns - 1, x + Math.Max(1, Param(0))); break;
            case 'D': x = Math.Max(0, x - Math.Max(1, Param(0))); break;
            case 'G': x = Math.Clamp(Param(0) - 1, 0, Columns - 1); break;
            case 'd': y = Math.Clamp(Param(0) - 1, 0, Rows - 1); break;
            case 'H':
            // Parameters are 1-based row;column, so "3;10" sets y=2 and x=9.
            case 'f': y = Math.Clamp(Param(0) - 1, 0, Rows - 1); x = Math.Clamp(Param(1) - 1, 0, Columns - 1); break;
            case 'J':
                // A value of 2 or 3 clears every line; any other value erases from the cursor to
                // the end of the visible screen.
                if (Param(0, 0) is 2 or 3) Array.Fill(lines, "");
                else { lines[y] = lines[y][..Math.Min(x, lines[y].Length)]; for (var i = y + 1; i < Rows; i++) lines[i] = ""; }
                break;
            case 'K': lines[y] = Param(0, 0) == 2 ? "" : lines[y][..Math.Min(x, lines[y].Length)]; break;
            // Private modes 1049 and 47 clear the buffer and home the cursor for both set and
            // reset; no second screen is kept.
            case 'h' or 'l' when privateMode && Param(0) is 1049 or 47: Array.Fill(lines, ""); y = x = 0; break;
            case 's': savedX = x; savedY = y; break;
            case 'u': x = savedX; y = savedY; break;
        }
    }

    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Control && e.Shift && e.KeyCode == Keys.C) { Clipboard.SetText(string.Join(Environment.NewLine, lines.Take(Rows))); e.SuppressKeyPress = true; return; }
        if (e.Control && e.Shift && e.KeyCode == Keys.V) { if (Clipboard.ContainsText()) await Write(Clipboard.GetText()); e.SuppressKeyPress = true; return; }
        var value = e.KeyCode switch
        {
            Keys.Enter => "\r", Keys.Back => "\u007f", Keys.Tab => "\t", Keys.Escape => "\x1b",
            Keys.Up => "\x1b[A", Keys.Down => "\x1b[B", Keys.Right => "\x1b[C", Keys.Left => "\x1b[D",
            Keys.Home => "\x1b[H", Keys.End => "\x1b[F", Keys.Delete => "\x1b[3~", Keys.PageUp => "\x1b[5~", Keys.PageDown => "\x1b[6~", _ => null
        };
        // Ctrl+letter becomes control code 1 to 26; Ctrl+C gives 67-65+1=3, replacing any table
        // value.
        if (e.Control && e.KeyCode is >= Keys.A and <= Keys.Z) value = ((char)(e.KeyValue - 'A' + 1)).ToString();
        if (value is null) return;
        e.SuppressKeyPress = true;
        await Write(value);
    }
    protected override async void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        // Control characters are skipped because OnKeyDown already handles the ones it sends.
        if (char.IsControl(e.KeyChar)) return;
        e.Handled = true;
        await Write(e.KeyChar.ToString());
    }
    private async Task Write(string text)
    {
        if (Send is null) return;
        // A failed send disables the control, which blocks further keyboard input.
        try { await Send(Encoding.UTF8.GetBytes(text)); }
        catch { Enabled = false; }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        for (var i = 0; i < Rows; i++) TextRenderer.DrawText(e.Graphics, lines[i], Font, new Point(2, i * 18), ForeColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        // The cursor is a 2-pixel bar near the bottom of its cell, shown only while focused and in
        // the visible blink phase.
        if (Focused && cursorVisible) e.Graphics.FillRectangle(Brushes.Gainsboro, 2 + x * 9, y * 18 + 15, 9, 2);
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            cursorTimer.Dispose();
        }

        base.Dispose(disposing);
    }
}
