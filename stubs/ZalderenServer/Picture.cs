// Stand-in: the picture the ZALDEREN Server stand-in "shows": drawn into a BGRA buffer, with what the Viewer's input did.
namespace VelteTix.Stubs;

internal sealed class Picture
{
    // 3x5 glyphs, one octal digit per row (bit 2 = left column).
    static readonly Dictionary<char, string> Font = "A25755 B65656 C34443 D65556 E74647 F74644 G34553 H55755 I72227 J11152 K55655 L44447 M57755 N65555 O25552 P65644 Q25573 R65655 S34216 T72222 U55557 V55552 W55775 X55255 Y55222 Z71247 075557 126227 261247 361216 455711 574616 634757 771222 875757 975716 :02020 .00002 ,00024 -00700 +02720 (12221 )42224 /11244 '22000 \"55000 !22202 ?61202 =07070 _00007 *05250 #57575 @75743 %51245 <12421 >42124"
        .Split(' ').ToDictionary(glyph => glyph[0], glyph => glyph[1..]);
    double pointerX = 0.5, pointerY = 0.5; int buttons, wheel, keys, lastKey; string typed = "", lastButton = "none";
    internal int Sas;

    internal string? Apply(InputEvent input)
    {
        switch (input.Kind)
        {
            case "move": (pointerX, pointerY) = (Math.Clamp(input.X, 0, 1), Math.Clamp(input.Y, 0, 1)); return null;
            case "button":
                (pointerX, pointerY) = (Math.Clamp(input.X, 0, 1), Math.Clamp(input.Y, 0, 1));
                lastButton = (input.Code switch { 0 => "left", 1 => "right", 2 => "middle", _ => "other" }) + (input.Down ? " down" : " up");
                if (input.Down) buttons++;
                return $"{lastButton} at {pointerX:0.000},{pointerY:0.000}";
            case "wheel": wheel += input.Code; return $"wheel {input.Code:+0;-0} (total {wheel})";
            case "key": if (input.Down) keys++; lastKey = input.Code; return $"key {input.Code} {(input.Down ? "down" : "up")}";
            case "text": typed = (typed + input.Text)[Math.Max(0, typed.Length + (input.Text?.Length ?? 0) - 40)..]; return "typed: " + typed;
            case "release": lastButton = "released"; return "release";
            default: return "unknown input " + input.Kind;
        }
    }

    internal (int Width, int Height, uint[] Pixels) Render(DesktopOptions options, MonitorInfo monitor, string mode)
    {
        int width = Math.Clamp(options.Width, 160, monitor.Width), height = monitor.Height * width / monitor.Width;
        uint[] pixels = new uint[width * height];
        Array.Fill(pixels, options.Monitor == 0 ? 0xFF1E5A78u : 0xFF4A2A66u);
        int scale = Math.Max(1, width / 320), line = 8 * scale;
        Fill(pixels, width, 0, height - 12 * scale, width, 12 * scale, 0xFF202020);
        long tick = Environment.TickCount64 / 100;
        Fill(pixels, width, (int)(tick * scale * 3 % width), height - 10 * scale, 20 * scale, 8 * scale, 0xFFF0C040);
        var support = ZalderenServer.SupportState();
        string[] text =
        [
            $"ZALDEREN SERVER STAND-IN  {monitor.Name}  {monitor.Width}X{monitor.Height}  {mode}",
            $"TIME {DateTime.Now:HH:mm:ss}",
            $"QUALITY {options.Quality}  COLOURS {options.ColorBits} BIT  WIDTH {width}  {options.FrameRate} FPS",
            $"POINTER {pointerX * monitor.Width:0},{pointerY * monitor.Height:0}  CLICKS {buttons} ({lastButton})  WHEEL {wheel}",
            $"KEYS {keys} (LAST {lastKey})  TYPED: {typed}",
            $"CTRL+ALT+DEL {Sas}  CLIPBOARD: {ZalderenServer.Clipboard[..Math.Min(30, ZalderenServer.Clipboard.Length)]}",
            $"PRIVACY {support.Mode} {(support.Notice == DesktopPrivacyNotice.PendingApproval ? "(WAITING FOR APPROVAL)" : "")}"
        ];
        for (int index = 0; index < text.Length; index++) Write(pixels, width, 4 * scale, 4 * scale + index * line, text[index], scale, 0xFFFFFFFF);
        lock (ZalderenServer.Support)
            foreach (DesktopAnnotation note in ZalderenServer.Annotations.Where(a => a.Surface?.Monitor == options.Monitor))
            {
                var points = note.Points!.Select(p => ((int)(p.X * width), (int)(p.Y * height))).ToArray();
                if (note.Kind == AnnotationKind.Text) Write(pixels, width, points[0].Item1, points[0].Item2, note.Text ?? "", scale, 0xFFFF6020);
                for (int index = 0; index < points.Length; index++) Line(pixels, width, points[Math.Max(0, index - 1)], points[index], Math.Max(1, scale / 2), 0xFFFF6020);
            }
        int px = (int)(pointerX * (width - 1)), py = (int)(pointerY * (height - 1));
        Fill(pixels, width, px - 6 * scale, py, 13 * scale, 1, 0xFFFFFFFF); Fill(pixels, width, px, py - 6 * scale, 1, 13 * scale, 0xFFFFFFFF);
        if (options.ColorBits < 24) for (int index = 0; index < pixels.Length; index++) pixels[index] = Reduce(pixels[index], options.ColorBits);
        return (width, height, pixels);
    }

    static uint Reduce(uint color, int bits)
    {
        uint r = color >> 16 & 255, g = color >> 8 & 255, b = color & 255;
        if (bits <= 2) { uint levels = (1u << bits) - 1, gray = (r + g + b) / 3 * levels / 255 * 255 / levels; return 0xFF000000 | gray << 16 | gray << 8 | gray; }
        (int rb, int gb, int bb) = bits switch { 4 => (1, 1, 1), 8 => (3, 3, 2), _ => (5, 6, 5) };
        uint Keep(uint value, int count) => value & (uint)(255 << (8 - count)) & 255;
        return 0xFF000000 | Keep(r, rb) << 16 | Keep(g, gb) << 8 | Keep(b, bb);
    }

    static void Fill(uint[] pixels, int width, int x, int y, int w, int h, uint color)
    {
        int height = pixels.Length / width;
        for (int row = Math.Max(0, y); row < Math.Min(height, y + h); row++)
            for (int column = Math.Max(0, x); column < Math.Min(width, x + w); column++) pixels[row * width + column] = color;
    }

    static void Write(uint[] pixels, int width, int x, int y, string text, int scale, uint color)
    {
        foreach (char c in text.ToUpperInvariant())
        {
            if (Font.TryGetValue(c, out string? rows) || c != ' ' && Font.TryGetValue('?', out rows))
                for (int row = 0; row < 5; row++)
                    for (int column = 0; column < 3; column++)
                        if ((rows[row] - '0' >> 2 - column & 1) != 0) Fill(pixels, width, x + column * scale, y + row * scale, scale, scale, color);
            x += 4 * scale;
        }
    }

    static void Line(uint[] pixels, int width, (int X, int Y) from, (int X, int Y) to, int thickness, uint color)
    {
        int steps = Math.Max(Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y));
        for (int step = 0; step <= steps; step++)
            Fill(pixels, width, from.X + (to.X - from.X) * step / Math.Max(1, steps), from.Y + (to.Y - from.Y) * step / Math.Max(1, steps), thickness + 1, thickness + 1, color);
    }
}
