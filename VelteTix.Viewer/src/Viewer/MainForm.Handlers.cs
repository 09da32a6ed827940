using System.Drawing;
using System.Windows.Forms;
using VelteTix.Shared;

namespace VelteTix.Viewer;

public sealed partial class MainForm : Form
{
    /// <summary>Adds one button to the navigation toolbar.</summary>
    private ToolStripButton ToolbarButton(string glyph, string text, string tip, EventHandler action)
    {
        ToolStripButton button = new(text)
        {
            Image = Glyph(glyph, 16),
            ToolTipText = tip,
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            AutoSize = true,
            Padding = new Padding(3, 2, 3, 2)
        };
        button.Click += action;
        toolbar.Items.Add(button);
        return button;
    }

    /// <summary>Shows or hides the navigation toolbar.</summary>
    private void ToggleToolbar(object? sender, EventArgs e) => toolbar.Visible = !toolbar.Visible;

    /// <summary>Adds one button to the account footer.</summary>
    private Button DrawerButton(string name, string text, string glyph, EventHandler click)
    {
        Button button = new()
        {
            Name = name,
            Text = text,
            Width = 158,
            Height = 30,
            TextAlign = ContentAlignment.MiddleLeft,
            ImageAlign = ContentAlignment.MiddleLeft,
            TextImageRelation = TextImageRelation.ImageBeforeText,
            Image = Glyph(glyph, 16),
            Padding = new Padding(3),
            FlatStyle = FlatStyle.Flat,
            BackColor = NativeUi.Sidebar,
            ForeColor = NativeUi.Ink,
            UseVisualStyleBackColor = false
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += click;
        accountFooter.Controls.Add(button);
        return button;
    }

    /// <summary>Stretches the footer buttons to the footer's width.</summary>
    private void FitFooterButtons(object? sender, EventArgs e)
    {
        foreach (Button entry in accountFooter.Controls.OfType<Button>())
        {
            // Each button gets the inner width minus its own margins, with 80 as the floor. For
            // example, a 200-pixel client with 12 of padding and 6 of margin gives 182.
            entry.Width = Math.Max(80, accountFooter.ClientSize.Width
                - accountFooter.Padding.Horizontal - entry.Margin.Horizontal);
            entry.AutoEllipsis = true;
        }
    }

    /// <summary>Drops the additions menu below the add button.</summary>
    private void ShowAdditions(object? sender, EventArgs e) =>
        additions.Show(addComputer,
            new Point(0, addComputer.Height));

    /// <summary>
    /// Reapplies the current palette to every region; call it after any theme switch.
    /// </summary>
    private void ApplyThemeChanges()
    {
        BackColor = NativeUi.Surface;
        ForeColor = NativeUi.Ink;
        split.BackColor = NativeUi.Border;
        split.Panel1.BackColor = NativeUi.Sidebar;
        navigationHeader.BackColor = accountFooter.BackColor = tree.BackColor = NativeUi.Sidebar;
        navigationHeader.ForeColor = itemCount.ForeColor = selectedDescription.ForeColor = NativeUi.Muted;
        library.BackColor = libraryHeader.BackColor = list.BackColor = NativeUi.Surface;
        tree.ForeColor = list.ForeColor = groupTitle.ForeColor = selectedName.ForeColor = NativeUi.Ink;
        selectedPanel.BackColor = toolbar.BackColor = bar.BackColor = NativeUi.Chrome;
        menu.BackColor = NativeUi.Surface;
        foreach (Button button in accountFooter.Controls.OfType<Button>())
        {
            NativeUi.StyleButton(button);
            // StyleButton sets the general look; outside high contrast the footer buttons go back
            // to borderless and sidebar-coloured so they blend with the footer.
            if (!SystemInformation.HighContrast)
            {
                button.FlatAppearance.BorderSize = 0;
                button.BackColor = NativeUi.Sidebar;
            }
        }
    }

    private void StyleThemeChanged(object? sender, EventArgs e)
    {
        ApplyThemeChanges();
        // Selection colours depend on the theme, so the selection is redrawn after the palette
        // changes.
        UpdateSelection();
    }

    void StyleGlyphPaletteThemeChanged(object? sender, EventArgs e)
    {
        ApplyThemeChanges();
        RefreshGlyphPalette();
        // Repaints all child controls so the refreshed glyphs appear at once.
        Invalidate(true);
    }

    /// <summary>Creates the click handler that switches to the mode a definition names.</summary>
    private EventHandler ModeClicked((string, string, string, string, bool) definition) =>
        (_, _) => SetMode(definition.Item1);

    /// <summary>Creates the click handler that switches the list to a view.</summary>
    private EventHandler ListViewClicked((string, View) option) =>
        (_, _) => SetListView(option.Item2);

    /// <summary>Matches the computer with an identifier.</summary>
    private static Func<Computer, bool> WithId(string id) => c => c.Id == id;

    /// <summary>Matches the folders inside a source folder.</summary>
    private static Func<string, bool> FolderWithin(string source) => f => Phonebook.Within(f, source);

    /// <summary>Matches the computers filed inside a source folder.</summary>
    private static Func<Computer, bool> ComputerWithin(string source) => c => Phonebook.Within(c.Group, source);

    /// <summary>Matches the definition that belongs to a session's kind.</summary>
    private static Func<(string, string, string, string, bool), bool> DefinitionFor(SessionWindow entry) =>
        x => x.Item1 == entry.Kind;

    /// <summary>Creates the click handler that brings a session forward.</summary>
    private static EventHandler ShowSessionClicked(SessionWindow entry) => (_, _) => ShowSession(entry);

    /// <summary>
    /// These async void wrappers let awaited work run from event handlers; an exception escaping
    /// the awaited call surfaces on the UI context.
    /// </summary>
    private async void WakeClicked(object? sender, EventArgs e) => await Wake();

    private async void OpenAmtClicked(object? sender, EventArgs e) => await OpenAmt();

    private async void PairComputerClicked(object? sender, EventArgs e) => await PairComputer();

    private async void OpenSelectedClicked(object? sender, EventArgs e) => await OpenSelected();

    private async void AccountClicked(object? sender, EventArgs e) => await Account();

    private async void QuickSupportClicked(object? sender, EventArgs e) => await OpenQuickSupport();

    /// <summary>Opens an activated folder in the tree, or connects to the selected computer.</summary>
    private async void ListActivated(object? sender, EventArgs e)
    {
        // Only a single selected folder navigates the tree; multiple items or any computer go to
        // OpenSelected.
        if (list.SelectedItems.Count == 1 && list.SelectedItems[0].Tag is FolderEntry folder)
            tree.SelectedNode = folderNodes[folder.Path];
        else
            await OpenSelected();
    }

    /// <summary>Does the same as an activation when Enter is pressed in the list.</summary>
    private async void ListKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
            return;

        // Marks Enter as consumed so the list's default key handling does not also act on it.
        e.Handled = true;
        if (list.SelectedItems.Count == 1 && list.SelectedItems[0].Tag is FolderEntry folder)
            tree.SelectedNode = folderNodes[folder.Path];
        else
            await OpenSelected();
    }

    /// <summary>Opens the computer a shortcut names once the address book holds it.</summary>
    private async void TryOpenManaged(string connectId)
    {
        // A shortcut that targets a computer still pending in the managed list needs a signed-in
        // account and a refresh before that computer can be looked up.
        if (pendingManagedComputers.Any(c => c.Id == connectId))
        {
            if (!await RequireAccount() || !SessionOpeningAllowed)
                return;
            await RefreshManaged();
        }

        // Checked again because sign-in and refresh are awaited and the permission can change in
        // the meantime; a computer that was not pending reaches this check first.
        if (!SessionOpeningAllowed)
            return;

        // A missing computer after the refresh means the shortcut's identifier is no longer in the
        // address book, so the user gets an error and nothing opens.
        Computer? managed = computers.FirstOrDefault(c => c.Id == connectId);
        if (managed is null)
            NativeUi.Error(this, new ArgumentException("The shortcut's connection no longer exists in this address book."));
        else
            await Open(managed);
    }
}
