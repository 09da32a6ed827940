using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using VelteTix.Shared;
using VelteTix.Shared.Localization;

namespace VelteTix.Viewer;

/// <summary>The Viewer's plain Windows controls: dialog set-up, fields, error boxes, glyphs and window pictures.</summary>
public static class NativeUi
{
    public static Color Sidebar => WorkstationStyle.Rail;
    public static Color Ink => WorkstationStyle.Text;
    public static Color Surface => WorkstationStyle.Surface;
    public static Color Border => WorkstationStyle.Backdrop;
    public static Color Muted => WorkstationStyle.SecondaryText;
    /// <summary>
    /// High contrast swaps the fixed colours for system colours. The same applies to Accent below.
    /// </summary>
    public static Color Chrome => SystemInformation.HighContrast ? SystemColors.Control : Color.FromArgb(234, 238, 243);
    private static Color Accent => SystemInformation.HighContrast ? SystemColors.Highlight : Color.FromArgb(0, 103, 192);

    public static void Setup(Form form, string title, int width, int height, bool dialog = true)
    {
        form.Text = title;
        form.ClientSize = new Size(width, height);
        form.Font = SystemFonts.MessageBoxFont;
        form.StartPosition = FormStartPosition.CenterParent;
        if (dialog)
        {
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = form.MinimizeBox = false;
            form.ShowInTaskbar = false;
        }
        // Called last, after the title and font are set on the form.
        UiText.Register(form);
    }

    public static Label Label(string text, int x, int y, int width, int height) =>
        new() { Text = text, Bounds = new Rectangle(x, y, width, height), AutoSize = false };

    public static TextBox TextBox(string text, int x, int y, int width, bool password = false) =>
        new() { Text = text, Bounds = new Rectangle(x, y, width, 24), UseSystemPasswordChar = password };

    public static Button Button(string text, int x, int y, int width, EventHandler click)
    {
        Button button = new() { Text = text, Bounds = new Rectangle(x, y, width, 30), UseVisualStyleBackColor = true };
        button.Click += click;
        return button;
    }

    public static void StyleButton(Button button)
    {
        // In high contrast the system draws the button in its own colours. Otherwise Flat style is
        // needed for FlatAppearance.BorderColor to take effect.
        button.FlatStyle = SystemInformation.HighContrast ? FlatStyle.System : FlatStyle.Flat;
        button.FlatAppearance.BorderColor = Border;
        button.BackColor = Surface;
        button.ForeColor = Ink;
    }

    public static void Error(IWin32Window? owner, Exception error) =>
        UiText.Message(owner, error.Message, "VelteTix Viewer", MessageBoxButtons.OK, MessageBoxIcon.Error);

    /// <summary>Draws one of the Viewer's line glyphs (a screen, folder, list, person, ...) in the current palette.</summary>
    public static Bitmap Glyph(string kind, int size)
    {
        Bitmap image = new(size, size, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(image);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Glyphs are drawn on a 16-unit grid scaled by u. For size 40, u is 2.5, so R(1, 4, 14,
        // 10) becomes (2.5, 10, 35, 25) pixels.
        float u = size / 16f;
        using Pen pen = new(kind is "shutdown" or "remove" ? Color.FromArgb(196, 43, 28) : Accent, Math.Max(1f, 1.4f * u));
        using SolidBrush fill = new(Color.FromArgb(60, pen.Color));
        RectangleF R(float x, float y, float w, float h) => new(x * u, y * u, w * u, h * u);
        void Line(float x1, float y1, float x2, float y2) => g.DrawLine(pen, x1 * u, y1 * u, x2 * u, y2 * u);
        switch (kind)
        {
            case "folder":
                using (SolidBrush body = new(Color.FromArgb(232, 182, 64)), tab = new(Color.FromArgb(214, 160, 40)))
                { g.FillRectangle(body, R(1, 4, 14, 10)); g.FillRectangle(tab, R(1, 2.5f, 6, 2.5f)); }
                break;
            case "list":
                for (var row = 0; row < 3; row++) { g.FillRectangle(pen.Brush, R(1.5f, 3 + row * 4, 2, 2)); Line(5, 4 + row * 4, 14.5f, 4 + row * 4); }
                break;
            case "view" or "control" or "computer":
                g.FillRectangle(fill, R(1.5f, 2, 13, 9)); g.DrawRectangle(pen, 1.5f * u, 2 * u, 13 * u, 9 * u);
                Line(8, 11, 8, 13.5f); Line(4.5f, 14, 11.5f, 14);
                if (kind == "control") { Line(6, 5, 10, 8); Line(6, 5, 6.5f, 9); }
                break;
            case "folder-add" or "add":
                Line(8, 2.5f, 8, 13.5f); Line(2.5f, 8, 13.5f, 8);
                break;
            case "account" or "pair":
                g.DrawEllipse(pen, R(5, 1.5f, 6, 6)); g.DrawArc(pen, R(2, 9, 12, 10), 180, 180);
                if (kind == "pair") Line(12, 3, 15, 3);
                break;
            // Any kind not listed is drawn as a circle holding its first letter, so kind must not
            // be empty here.
            default:
                g.DrawEllipse(pen, R(1.5f, 1.5f, 13, 13));
                // The font is sized in pixels so the letter scales with u like the lines do.
                using (Font font = new(FontFamily.GenericSansSerif, 7.5f * u, FontStyle.Bold, GraphicsUnit.Pixel))
                using (StringFormat centre = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(kind.Substring(0, 1).ToUpperInvariant(), font, pen.Brush, R(0, 0.5f, 16, 16), centre);
                break;
        }
        return image;
    }

    /// <summary>Shows a real form, copies it from the screen into a PNG file, and closes it (DrawToBitmap draws blank under Mono).</summary>
    public static void Render(Form form, string path)
    {
        // A fixed position at the screen origin makes form.Bounds the exact screen rectangle that
        // is copied below.
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new Point(0, 0);
        form.Show();
        // Pumps messages for two seconds so layout and painting finish before the capture.
        for (var end = DateTime.UtcNow.AddSeconds(2); DateTime.UtcNow < end;)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        form.Refresh();
        Application.DoEvents();
        var bounds = form.Bounds;
        using Bitmap picture = new(bounds.Width, bounds.Height);
        // CopyFromScreen takes whatever is on screen there, so the form must be visible and
        // uncovered.
        using (var g = Graphics.FromImage(picture)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        picture.Save(path, ImageFormat.Png);
        form.Close();
        // Callers may still hold the form in a using block; a second Dispose does nothing.
        form.Dispose();
    }
}
