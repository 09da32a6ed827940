namespace VelteTix.Shared.Help;

/// <summary>The help topics shipped inside the program (Help.{product}.{topic}.txt; the first line is the title).</summary>
public static class AppHelp
{
    private static Form? window;

    /// <summary>
    /// The topic is the third dot-separated part, e.g. "Start" from Help.Viewer.Start.txt, so topic
    /// names cannot contain dots.
    /// </summary>
    public static string[] Topics(string product) => typeof(AppHelp).Assembly.GetManifestResourceNames()
        .Where(n => n.StartsWith("Help." + product + ".", StringComparison.Ordinal)).Select(n => n.Split('.')[2]).ToArray();

    public static (string Title, string Body) Read(string product, string topic)
    {
        using var stream = typeof(AppHelp).Assembly.GetManifestResourceStream($"Help.{product}.{topic}.txt")
            ?? throw new ArgumentException("There is no help topic " + topic + ".");
        using var reader = new StreamReader(stream);
        // An empty file makes the topic its own title. CRLF is collapsed to LF first so existing
        // pairs are not doubled when LF becomes the platform newline.
        return (reader.ReadLine() ?? topic, reader.ReadToEnd().Trim().Replace("\r\n", "\n").Replace("\n", Environment.NewLine));
    }

    /// <summary>Opens (or brings forward) the help window at a topic.</summary>
    public static void Show(IWin32Window? owner, string product, string topic)
    {
        // Only one help window exists at a time.
        window?.Close();
        var topics = Topics(product);
        var form = window = new Form { Text = Localization.UiText.T("VelteTix Help"), Font = SystemFonts.MessageBoxFont, ClientSize = new Size(720, 480), StartPosition = FormStartPosition.CenterScreen, MinimumSize = new Size(480, 320) };
        var list = new ListBox { Dock = DockStyle.Left, Width = 190, IntegralHeight = false };
        var text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window };
        Localization.UiText.MarkLocalizedProse(text);
        list.Items.AddRange(topics.Select(t => (object)Read(product, t).Title).ToArray());
        list.SelectedIndexChanged += (_, _) =>
        {
            var (title, body) = Read(product, topics[list.SelectedIndex]);
            form.Text = Localization.UiText.T("VelteTix Help") + " — " + title;
            text.Text = body;
        };
        // Docking handles the last added control first, so the list is added after the text to
        // claim the left edge while the text fills the rest.
        form.Controls.Add(text);
        form.Controls.Add(list);
        // The check stops a late close of an older window from clearing the newer one.
        form.FormClosed += (_, _) => { if (window == form) window = null; };
        // An unknown topic (index -1) opens the first one. Setting the index raises
        // SelectedIndexChanged, which fills the text and the title.
        list.SelectedIndex = Math.Max(0, Array.IndexOf(topics, topic));
        form.ActiveControl = list;
        // The window is owned only by a visible form and otherwise shown on its own.
        if (owner is Form { Visible: true } parent) form.Show(parent); else form.Show();
    }
}
