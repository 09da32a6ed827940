namespace VelteTix.Shared;

/// <summary>The Viewer's data folder under the user's application data, and its session log.</summary>
public static class AppFiles
{
    /// <summary>
    /// Recomputed on every read, so it always follows the current user's application data folder.
    /// </summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelteTix", "Viewer");

    /// <summary>
    /// Appends one line stamped in UTC with format "u", which gives a sortable time ending in "Z".
    /// I/O and access failures are swallowed, so logging never stops the caller.
    /// </summary>
    public static void Audit(string line)
    {
        try
        {
            Directory.CreateDirectory(Root);
            File.AppendAllText(Path.Combine(Root, "sessions.log"), DateTime.UtcNow.ToString("u") + " " + line + Environment.NewLine);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Writes a file through a temporary one beside it, so that a failed write leaves the old file whole.</summary>
    public static void Write(string path, string text)
    {
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, text);
        // File.Move without overwrite throws when the target exists, so the old file has to go
        // first.
        if (File.Exists(path)) File.Delete(path);
        File.Move(temporary, path);
    }
}

public static class AppFonts
{
    private static readonly Dictionary<(string, float), Font> fonts = new();

    public static Font Get(string family, float size)
    {
        lock (fonts)
        {
            // One shared Font for each family and size, created on first request and never
            // disposed, so callers must not dispose the font they get back.
            if (!fonts.TryGetValue((family, size), out var font)) fonts.Add((family, size), font = new Font(family, size));
            return font;
        }
    }
}

public static class ProductInfo
{
    /// <summary>
    /// ToString(3) keeps major.minor.build, e.g. 1.4.2 from 1.4.2.0.
    /// </summary>
    public static string Version => typeof(ProductInfo).Assembly.GetName().Version!.ToString(3);
}

/// <summary>The address-book window's colours, following the system's high-contrast setting.</summary>
public static class WorkstationStyle
{
    /// <summary>
    /// Read on every use, so a change to the high-contrast setting shows at the next repaint.
    /// </summary>
    private static bool Contrast => SystemInformation.HighContrast;
    public static Color Rail => Contrast ? SystemColors.Control : Color.FromArgb(243, 245, 248);
    public static Color Surface => Contrast ? SystemColors.Window : Color.White;
    public static Color Backdrop => Contrast ? SystemColors.ControlDark : Color.FromArgb(222, 226, 232);
    public static Color Text => Contrast ? SystemColors.WindowText : Color.FromArgb(32, 36, 44);
    public static Color SecondaryText => Contrast ? SystemColors.GrayText : Color.FromArgb(96, 104, 116);
}
