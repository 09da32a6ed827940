using System.Globalization;
using System.Runtime.CompilerServices;

namespace VelteTix.Shared.Localization;

/// <summary>
/// The Viewer's texts in the chosen language. English is the key; a shipped language file ("English = Translation" lines,
/// "\n" for a line break, first line "# Name") supplies the translation, and a text it lacks stays English.
/// </summary>
public static class UiText
{
    /// <summary>
    /// Texts maps English to translation. English maps a translation back to its English key, so a
    /// text already shown translated can be traced to its source.
    /// </summary>
    private sealed record Language(string Code, string Name, bool RightToLeft, Dictionary<string, string> Texts, Dictionary<string, string> English);
    private sealed class Shown { public string Source = "", Text = ""; }

    private static readonly Language english = new("en", "English", false, new(), new());
    private static Language current = english;
    private static Language[]? languages;
    private static string settingFile = "";
    private static readonly HashSet<Form> forms = new();
    /// <summary>
    /// Weak tables keep no control alive. Tooltips have their own table because a ToolStripItem
    /// uses one key for both its Text and its ToolTipText.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Shown> shown = new(), shownTips = new();
    private static readonly ConditionalWeakTable<Control, string[]> boundItems = new();
    private static readonly ConditionalWeakTable<Control, Func<string>> boundText = new();
    private static readonly ConditionalWeakTable<Control, object> boundTrees = new(), leftToRight = new(), unmirrored = new();

    public static event Action? LanguageChanged;
    public static bool IsApplyingLanguage { get; private set; }

    /// <summary>
    /// Loaded once, on first use.
    /// </summary>
    private static Language[] Languages => languages ??= LoadLanguages();

    private static Language[] LoadLanguages()
    {
        var assembly = typeof(UiText).Assembly;
        var found = new List<Language> { english };
        // English always comes first. The rest are sorted by resource name, so the dialog order is
        // stable.
        foreach (var resource in assembly.GetManifestResourceNames().Where(n => n.StartsWith("Languages.", StringComparison.Ordinal)).OrderBy(n => n))
        {
            using var reader = new StreamReader(assembly.GetManifestResourceStream(resource)!);
            // The first word of the header is the name, so a name holds no spaces. An "rtl" word
            // anywhere marks a right-to-left language.
            var header = (reader.ReadLine() ?? "").TrimStart('#', ' ').Split(' ');
            Dictionary<string, string> texts = new(), back = new();
            for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
            {
                var at = line.IndexOf(" = ", StringComparison.Ordinal);
                // at <= 0 skips lines without " = " and lines with an empty key.
                if (at <= 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string key = line.Substring(0, at).Replace("\\n", "\n"), value = line.Substring(at + 3).Replace("\\n", "\n");
                texts[key] = value;
                // When two keys share a translation, the later line wins the reverse lookup.
                back[value] = key;
            }
            // The code is the second dot-separated part, e.g. "de" from Languages.de.txt.
            found.Add(new(resource.Split('.')[1], header[0], header.Contains("rtl"), texts, back));
        }
        return found.ToArray();
    }

    /// <summary>Reads the language this product saved last time.</summary>
    public static void Initialize(string product)
    {
        settingFile = Path.Combine(AppFiles.Root, product + ".language");
        // save is false, so reading the setting never rewrites it. An unknown code falls back to
        // English.
        try { if (File.Exists(settingFile)) Select(File.ReadAllText(settingFile).Trim(), false); }
        catch (IOException) { }
    }

    public static string T(string text) => current.Texts.TryGetValue(text, out var translated) ? translated : text;

    public static string F(string format, params object?[] values) => string.Format(CultureInfo.CurrentCulture, T(format), values);

    /// <summary>
    /// Keeps at most 63 characters: a 70-character text becomes 62 characters plus "…".
    /// </summary>
    public static string TrayText(string text) => text.Length <= 63 ? text : text.Substring(0, 62) + "…";

    public static DialogResult Message(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1) =>
        MessageBox.Show(owner, T(text), T(caption), buttons, icon, defaultButton,
            current.RightToLeft ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0);

    /// <summary>Keeps a form in the current language: translated when it loads and whenever the language changes.</summary>
    public static void Register(Form form)
    {
        // A second registration is ignored, so handlers are never attached twice.
        if (!forms.Add(form)) return;
        form.Load += (_, _) => Apply(form);
        form.Disposed += (_, _) => forms.Remove(form);
    }

    public static void BindItems(ListControl box)
    {
        // ConditionalWeakTable.Add throws on an existing key, so each binding removes the old
        // entry first.
        boundItems.Remove(box);
        // Stores the English source of the items present now. Items added later are not tracked.
        boundItems.Add(box, Items(box).Cast<object>().Select(i => English(i.ToString() ?? "")).ToArray());
        Apply(box);
    }

    private static System.Collections.IList Items(ListControl box) => box is ComboBox combo ? combo.Items : ((ListBox)box).Items;

    public static void BindTree(TreeView tree)
    {
        boundTrees.Remove(tree);
        boundTrees.Add(tree, tree);
        Apply(tree);
    }

    public static void BindText(Control control, Func<string> text)
    {
        boundText.Remove(control);
        boundText.Add(control, text);
        control.Text = text();
    }

    public static void PreventMirroring(Form form)
    {
        unmirrored.Remove(form);
        unmirrored.Add(form, form);
        form.RightToLeftLayout = false;
    }

    public static void KeepLeftToRight(Control control)
    {
        leftToRight.Remove(control);
        leftToRight.Add(control, control);
        control.RightToLeft = RightToLeft.No;
    }

    /// <summary>A box of free text written in the user's language: it follows the language's reading direction.</summary>
    public static void MarkLocalizedProse(Control control) => control.RightToLeft = current.RightToLeft ? RightToLeft.Yes : RightToLeft.No;

    public static void ShowLanguageDialog(IWin32Window? owner)
    {
        using var dialog = new Form
        {
            Text = T("Language"), ClientSize = new Size(300, 230), FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent
        };
        var list = new ListBox { Bounds = new Rectangle(12, 12, 276, 170) };
        list.Items.AddRange(Languages.Select(l => (object)l.Name).ToArray());
        list.SelectedIndex = Array.IndexOf(Languages, current);
        var ok = new Button { Text = T("OK"), Bounds = new Rectangle(112, 192, 84, 28), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = T("Cancel"), Bounds = new Rectangle(204, 192, 84, 28), DialogResult = DialogResult.Cancel };
        list.DoubleClick += (_, _) => dialog.DialogResult = DialogResult.OK;
        dialog.Controls.AddRange([list, ok, cancel]);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        if (dialog.ShowDialog(owner) == DialogResult.OK && list.SelectedIndex >= 0)
            Select(Languages[list.SelectedIndex].Code, true);
    }

    /// <summary>Switches to a shipped language (English when the code is unknown) and retranslates every open form.</summary>
    public static void Select(string code, bool save)
    {
        current = Languages.FirstOrDefault(l => l.Code == code) ?? english;
        // settingFile stays empty until Initialize, and until then nothing is saved.
        if (save && settingFile.Length > 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settingFile)!);
            File.WriteAllText(settingFile, current.Code);
        }
        // Loops over a copy, so a form registered or disposed during Apply cannot break the loop.
        foreach (var form in forms.ToArray()) Apply(form);
        LanguageChanged?.Invoke();
    }

    private static string English(string text) => current.English.TryGetValue(text, out var source) ? source : text;

    /// <summary>Retranslates a text that UiText set before; a text set by the program since is taken as its new source.</summary>
    private static void Translate(object owner, string text, Action<string> set, ConditionalWeakTable<object, Shown>? table = null)
    {
        table ??= shown;
        // If the owner still shows what was last set, the recorded source is reused. Otherwise the
        // program changed it, and the new text is mapped back to English through the current
        // language.
        var source = table.TryGetValue(owner, out var seen) && seen.Text == text ? seen.Source : English(text);
        var translated = T(source);
        // Writes only on a change, which avoids needless text-changed events.
        if (translated != text) set(translated);
        table.Remove(owner);
        table.Add(owner, new Shown { Source = source, Text = translated });
    }

    private static void Apply(Control control)
    {
        if (control is Form form)
        {
            form.RightToLeft = current.RightToLeft ? RightToLeft.Yes : RightToLeft.No;
            form.RightToLeftLayout = current.RightToLeft && !unmirrored.TryGetValue(form, out _);
        }
        else if (leftToRight.TryGetValue(control, out _)) return;
        if (boundText.TryGetValue(control, out var text)) control.Text = text();
        else if (control is not (TextBoxBase or ComboBox or NumericUpDown or ListBox or UserControl) && control.Text.Length > 0)
            Translate(control, control.Text, value => control.Text = value);
        if (control is ListControl box && boundItems.TryGetValue(box, out var items))
        {
            // Lets selection-change handlers tell a retranslation from a user's choice.
            IsApplyingLanguage = true;
            try
            {
                var selected = box.SelectedIndex;
                var shownItems = Items(box);
                // Only the first items.Length entries are rewritten, so extra items keep their
                // text.
                for (var i = 0; i < items.Length && i < shownItems.Count; i++) shownItems[i] = T(items[i]);
                // Replacing items can clear the selection, so the saved index is put back.
                box.SelectedIndex = selected;
            }
            finally { IsApplyingLanguage = false; }
        }
        if (control is TreeView tree && boundTrees.TryGetValue(tree, out _)) ApplyNodes(tree.Nodes);
        if (control is ListView list)
            foreach (ColumnHeader column in list.Columns) Translate(column, column.Text, value => column.Text = value);
        if (control is ToolStrip strip) ApplyItems(strip.Items);
        if (control.ContextMenuStrip is { } menu) ApplyItems(menu.Items);
        foreach (Control child in control.Controls) Apply(child);
    }

    private static void ApplyNodes(TreeNodeCollection nodes)
    {
        foreach (TreeNode node in nodes)
        {
            Translate(node, node.Text, value => node.Text = value);
            ApplyNodes(node.Nodes);
        }
    }

    private static void ApplyItems(ToolStripItemCollection items)
    {
        foreach (ToolStripItem item in items)
        {
            if (item is ToolStripControlHost host) { Apply(host.Control); continue; }
            if (item.Text is { Length: > 0 }) Translate(item, item.Text, value => item.Text = value);
            // The tooltip goes in shownTips, so it does not overwrite the item's Text record.
            if (item.ToolTipText is { Length: > 0 }) Translate(item, item.ToolTipText, value => item.ToolTipText = value, shownTips);
            if (item is ToolStripDropDownItem drop) ApplyItems(drop.DropDownItems);
        }
    }
}
