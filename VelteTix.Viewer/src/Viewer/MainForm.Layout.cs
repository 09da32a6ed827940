using VelteTix.Shared;
using VelteTix.Shared.Help;
using VelteTix.Shared.Localization;

namespace VelteTix.Viewer;

/// <summary>The address-book window: folders on the left, saved computers on the right, the selected computer below.</summary>
public sealed partial class MainForm
{
    /// <summary>
    /// Private drag-and-drop formats shared by the list and the tree. The computer format carries
    /// an Id; the folder format carries a folder path.
    /// </summary>
    private const string ComputerData = "ZALDEREN.RemoteAdmin.Computer", FolderData = "ZALDEREN.RemoteAdmin.Folder";
    private readonly Panel navigationHeader = new() { Dock = DockStyle.Top, Height = 44, Padding = new Padding(12, 10, 8, 6) };
    private readonly FlowLayoutPanel accountFooter = new() { Dock = DockStyle.Bottom, Height = 122, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(6) };
    private readonly Panel library = new() { Dock = DockStyle.Fill };
    private readonly Panel libraryHeader = new() { Dock = DockStyle.Top, Height = 58, Padding = new Padding(14, 8, 8, 4) };
    private readonly Panel selectedPanel = new() { Dock = DockStyle.Bottom, Height = 104, Padding = new Padding(14, 8, 14, 8) };
    private readonly StatusStrip bar = new();
    private readonly MenuStrip menu = new();
    private readonly ToolStrip toolbar = new() { GripStyle = ToolStripGripStyle.Hidden, ImageScalingSize = new Size(16, 16) };
    private readonly ContextMenuStrip additions = new(), listMenu = new(), foldersMenu = new();
    private readonly Button addComputer = new() { Text = "+ &Add", Dock = DockStyle.Right, Width = 78 };
    private readonly ToolStripMenuItem fileMenu = new("&File"), help = new("&Help");

    // The first window's members, kept for MainForm(string[]).
    private readonly Button quitButton = new(), scanButton = new(), quickButton = new();
    private readonly ToolStrip modeStrip = new();
    private Button openButton => connectButton;
    private ImageList treeIcons => smallIcons;
    /// <summary>
    /// Built fresh on every read. Configured is true only when a cloud workspace exists and is
    /// signed in; reading it never creates one.
    /// </summary>
    private ManagedDirectory directory => new(cloud?.SignedIn == true);
    private readonly record struct ManagedDirectory(bool Configured);
    /// <summary>
    /// Another name for managedSyncRequested. Setting it asks the running refresh loop for one more
    /// pass.
    /// </summary>
    private bool ManagedRefreshForcedByManualScanQuery { get => managedSyncRequested; set => managedSyncRequested = value; }
    private void RefreshMode() => SetMode(mode ?? "control");

    /// <summary>
    /// Creates a Graphics object on each read and reports only the horizontal DPI.
    /// </summary>
    private int DeviceDpi { get { using var graphics = CreateGraphics(); return (int)graphics.DpiX; } }

    /// <summary>
    /// The mode must match a ModeDefinitions entry exactly; the comparison is case-sensitive.
    /// </summary>
    internal static bool IsMode(string value) => ModeDefinitions.Any(d => d.Mode == value);

    /// <summary>
    /// An unknown mode falls back to "control". A non-null connectionId is opened once the window
    /// is first shown.
    /// </summary>
    public MainForm(string? connectionId, string mode)
    {
        computers = AddressBook.Load();
        folders = AddressBook.LoadFolders();
        Text = "VelteTix Viewer";
        Font = SystemFonts.MessageBoxFont;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1040, 680);
        MinimumSize = new Size(820, 520);

        var file = fileMenu.DropDownItems;
        file.Add(CreateMenuItem("&New computer...", (_, _) => Add(), Keys.Control | Keys.N));
        file.Add(CreateMenuItem("New &folder...", (_, _) => AddFolder()));
        file.Add(CreateMenuItem("&Quick connect...", (_, _) => QuickConnect()));
        file.Add(new ToolStripSeparator());
        file.Add(CreateMenuItem("&Import address book...", (_, _) => ImportBook()));
        file.Add(CreateMenuItem("&Export address book...", (_, _) => ExportBook()));
        file.Add(new ToolStripSeparator());
        file.Add(CreateMenuItem("Hide to &tray", (_, _) => trayState?.Hide()));
        file.Add(CreateMenuItem("&Quit", async (_, _) => await QuitViewerAsync(), Keys.Control | Keys.Q));

        var computer = new ToolStripMenuItem("&Computer");
        AddAction(computer.DropDownItems, "&Connect", OpenSelectedClicked, computerActions);
        AddAction(computer.DropDownItems, "&Properties...", (_, _) => Edit(), selectedActions);
        AddAction(computer.DropDownItems, "&Remove...", (_, _) => Remove(), selectedActions);
        computer.DropDownItems.Add(new ToolStripSeparator());
        computer.DropDownItems.Add(CreateMenuItem("&Scan availability", async (_, _) => await Scan(), Keys.F5));
        AddAction(computer.DropDownItems, "&Wake-on-LAN", WakeClicked, computerActions);
        AddAction(computer.DropDownItems, "Intel &AMT...", OpenAmtClicked, computerActions);
        AddAction(computer.DropDownItems, "Desktop &shortcut", (_, _) => Shortcut(), computerActions);

        var view = new ToolStripMenuItem("&View");
        // Picker items are added in ModeDefinitions order. The picker handler below looks up
        // ModeDefinitions by SelectedIndex, so the two orders must stay the same.
        foreach (var definition in ModeDefinitions)
        {
            modes[definition.Mode] = CreateMenuItem(definition.Title, ModeClicked(definition));
            view.DropDownItems.Add(modes[definition.Mode]);
            modePicker.Items.Add(definition.Title);
        }
        view.DropDownItems.Add(new ToolStripSeparator());
        foreach (var option in new[] { ("Large icons", View.LargeIcon), ("Small icons", View.SmallIcon), ("List", View.List), ("Details", View.Details), ("Tiles", View.Tile) })
            view.DropDownItems.Add(CreateMenuItem(option.Item1, ListViewClicked(option)));
        view.DropDownItems.Add(new ToolStripSeparator());
        view.DropDownItems.Add(CreateMenuItem("&Toolbar", ToggleToolbar));

        var account = new ToolStripMenuItem("&Account");
        account.DropDownItems.Add(CreateMenuItem("Account and &subscription...", AccountClicked));
        account.DropDownItems.Add(CreateMenuItem("Add computer by share &code...", PairComputerClicked));
        account.DropDownItems.Add(CreateMenuItem("&Quick Support...", QuickSupportClicked));
        account.DropDownItems.Add(CreateMenuItem("&Refresh account computers", async (_, _) => await RefreshManaged()));

        var sessions = new ToolStripMenuItem("&Sessions");
        // A placeholder item gives the menu a drop-down to open. The opening handler replaces it
        // on every open.
        sessions.DropDownItems.Add("");
        sessions.DropDownOpening += (_, _) =>
        {
            sessions.DropDownItems.Clear();
            foreach (var entry in activeWindows.Values.Where(e => e.Primary && e.Connected && !e.Form.IsDisposed))
                sessions.DropDownItems.Add(CreateMenuItem(entry.ComputerName + " — " + UiText.T(ModeDefinitions.FirstOrDefault(DefinitionFor(entry)).Item2 ?? entry.Kind), ShowSessionClicked(entry)));
            if (sessions.DropDownItems.Count == 0) sessions.DropDownItems.Add(new ToolStripMenuItem(UiText.T("No active sessions")) { Enabled = false });
        };

        help.DropDownItems.Add(CreateMenuItem("&User guide", (_, _) => Help(), Keys.F1));
        help.DropDownItems.Add(CreateMenuItem("&Troubleshooting", (_, _) => AppHelp.Show(this, "Viewer", "troubleshooting")));
        help.DropDownItems.Add(CreateMenuItem("&Support tools", (_, _) => AppHelp.Show(this, "Viewer", "support-tools")));
        help.DropDownItems.Add(CreateMenuItem("&Language...", (_, _) => UiText.ShowLanguageDialog(this)));
        help.DropDownItems.Add(CreateMenuItem("Open &log", (_, _) => OpenLog()));
        help.DropDownItems.Add(new ToolStripSeparator());
        help.DropDownItems.Add(CreateMenuItem("&About VelteTix Viewer", (_, _) => UiText.Message(this, UiText.F("VelteTix Viewer\nVersion {0}\n\nContoso Software\ncontoso.example\n\nIndependent implementation. Connects to ZALDEREN Server.\nNative Windows controls; encrypted internet and LAN connections.", ProductInfo.Version), "About VelteTix Viewer", MessageBoxButtons.OK, MessageBoxIcon.Information)));
        menu.Items.AddRange([fileMenu, computer, view, account, sessions, help]);

        ToolbarButton("add", "New computer", "Add a computer to the address book", (_, _) => Add());
        ToolbarButton("folder", "New folder", "Add a folder to the selected folder", (_, _) => AddFolder());
        computerActions.Add(ToolbarButton("control", "Connect", "Connect to the selected computer in the chosen mode", OpenSelectedClicked));
        selectedActions.Add(ToolbarButton("properties", "Properties", "Edit the selected computer or rename the selected folder", (_, _) => Edit()));
        ToolbarButton("scan", "Scan", "Check which saved computers are reachable", async (_, _) => await Scan());
        ToolbarButton("support", "Quick Support", "Help a customer with a one-time support code", QuickSupportClicked);
        ToolbarButton("help", "Help", "Open the user guide", (_, _) => Help());

        AddAction(additions.Items, "New computer...", (_, _) => Add());
        AddAction(additions.Items, "New folder...", (_, _) => AddFolder());
        AddAction(additions.Items, "Add computer by share code...", PairComputerClicked);
        AddAction(additions.Items, "Quick connect...", (_, _) => QuickConnect());
        AddAction(additions.Items, "Import address book...", (_, _) => ImportBook());
        // A left click shows the additions menu; a right click shows the same menu through
        // ContextMenuStrip.
        addComputer.Click += ShowAdditions;
        addComputer.ContextMenuStrip = additions;

        AddAction(listMenu.Items, "Connect", OpenSelectedClicked, computerActions);
        AddAction(listMenu.Items, "Properties...", (_, _) => Edit(), selectedActions);
        AddAction(listMenu.Items, "Remove...", (_, _) => Remove(), selectedActions);
        AddAction(listMenu.Items, "Wake-on-LAN", WakeClicked, computerActions);
        AddAction(listMenu.Items, "Intel AMT...", OpenAmtClicked, computerActions);
        AddAction(listMenu.Items, "New folder...", (_, _) => AddFolder());
        AddAction(foldersMenu.Items, "New folder...", (_, _) => AddFolder());

        navigationHeader.Controls.Add(addComputer);
        navigationHeader.Controls.Add(new Label { Text = "ADDRESS BOOK", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(Font, FontStyle.Bold) });
        DrawerButton("accountButton", "Account", "account", AccountClicked);
        DrawerButton("pairButton", "Add by share code", "pair", PairComputerClicked);
        DrawerButton("quickSupportButton", "Quick Support", "support", QuickSupportClicked);
        accountFooter.SizeChanged += FitFooterButtons;
        tree.ContextMenuStrip = foldersMenu;
        tree.ImageList = smallIcons;
        tree.AllowDrop = true;
        tree.ShowLines = tree.ShowRootLines = false;
        // The docked-fill tree is added first. WinForms docks the last-added controls first, so
        // the header and footer claim their space and the tree fills what is left.
        split.Panel1.Controls.Add(tree);
        split.Panel1.Controls.Add(navigationHeader);
        split.Panel1.Controls.Add(accountFooter);

        groupTitle.Location = new Point(14, 6);
        itemCount.Location = new Point(16, 34);
        libraryHeader.Controls.AddRange([groupTitle, itemCount]);
        selectedName.Dock = selectedDescription.Dock = DockStyle.Top;
        selectedDescription.AutoEllipsis = true;
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, FlowDirection = FlowDirection.RightToLeft };
        connectButton.Height = propertiesButton.Height = 30;
        connectButton.Click += OpenSelectedClicked;
        propertiesButton.Click += (_, _) => Edit();
        actions.Controls.AddRange([connectButton, propertiesButton, modePicker]);
        selectedPanel.Controls.AddRange([selectedDescription, selectedName, actions]);
        list.SmallImageList = smallIcons;
        list.LargeImageList = largeIcons;
        list.Columns.AddRange([new ColumnHeader { Text = "Name" }, new ColumnHeader { Text = "Address" }, new ColumnHeader { Text = "Port" }, new ColumnHeader { Text = "Status" }]);
        list.ContextMenuStrip = listMenu;
        list.AllowDrop = true;
        // The same docking order applies here: the fill list is added before the header and the
        // selected-computer panel.
        library.Controls.Add(list);
        library.Controls.Add(libraryHeader);
        library.Controls.Add(selectedPanel);
        split.Panel2.Controls.Add(library);
        bar.Items.AddRange([status, modeStatus]);
        // The fill split is added first, so the toolbar, menu and status bar are laid out around
        // it.
        Controls.Add(split);
        Controls.Add(toolbar);
        Controls.Add(menu);
        Controls.Add(bar);
        MainMenuStrip = menu;

        tree.AfterSelect += (_, _) => RefreshList();
        list.SelectedIndexChanged += (_, _) => UpdateSelection();
        list.DoubleClick += ListActivated;
        list.KeyDown += ListKeyDown;
        list.Resize += (_, _) => FitColumns();
        list.ItemDrag += (_, _) =>
        {
            // A selected computer drags its Id. Otherwise a single selected folder row drags its
            // path.
            if (Selected is { } dragged) list.DoDragDrop(new DataObject(ComputerData, dragged.Id), DragDropEffects.Move);
            else if (list.SelectedItems.Count == 1 && list.SelectedItems[0].Tag is FolderEntry entry) list.DoDragDrop(new DataObject(FolderData, entry.Path), DragDropEffects.Move);
        };
        tree.ItemDrag += (_, e) =>
        {
            // Only nodes whose tag is a non-empty string path can be dragged.
            if (e.Item is TreeNode { Tag: string { Length: > 0 } path }) tree.DoDragDrop(new DataObject(FolderData, path), DragDropEffects.Move);
        };
        tree.DragOver += (_, e) => e.Effect = e.Data is { } data && (data.GetDataPresent(ComputerData) || data.GetDataPresent(FolderData)) ? DragDropEffects.Move : DragDropEffects.None;
        tree.DragDrop += (_, e) =>
        {
            // A drop that is not on a node, or is on a node without a string tag, moves the item
            // into the "" folder.
            if (e.Data is { } data) MoveInto(tree.GetNodeAt(tree.PointToClient(new Point(e.X, e.Y)))?.Tag as string ?? "", data);
        };
        modePicker.SelectedIndexChanged += (_, _) =>
        {
            // Ignored while a language is being applied, because rebinding the items changes the
            // selection.
            if (!UiText.IsApplyingLanguage && modePicker.SelectedIndex >= 0) SetMode(ModeDefinitions[modePicker.SelectedIndex].Mode);
        };
        UiText.BindItems(modePicker);
        HandleCreated += StyleThemeChanged;
        SystemColorsChanged += StyleGlyphPaletteThemeChanged;
        UiText.Register(this);
        UiText.LanguageChanged += RefreshLanguage;
        Disposed += (_, _) => UiText.LanguageChanged -= RefreshLanguage;

        RebuildImageLists();
        SetMode(IsMode(mode) ? mode : "control");
        SetListView(View.Details);
        BuildTree();
        // The splitter is positioned only after both panels have their controls.
        split.SplitterDistance = 230;
        InitializeLifecycle();
        InitializeManagedComputers();
        // Waiting for Shown lets the managed open run against a visible window.
        if (connectionId is not null) Shown += (_, _) => TryOpenManaged(connectionId);
    }

    /// <summary>
    /// The item is also added to group when one is given.
    /// </summary>
    private static ToolStripMenuItem AddAction(ToolStripItemCollection items, string title, EventHandler action, List<ToolStripItem>? group = null)
    {
        var item = CreateMenuItem(title, action);
        items.Add(item);
        group?.Add(item);
        return item;
    }

    /// <summary>Files a dragged computer, or moves a dragged folder with its contents, into a folder.</summary>
    internal void MoveInto(string folder, IDataObject data)
    {
        try
        {
            // The computer format is checked first. An Id with no matching computer falls through
            // to the folder check.
            if (data.GetData(ComputerData) is string id && computers.FirstOrDefault(WithId(id)) is { } computer)
                computer.Group = folder;
            else if (data.GetData(FolderData) is string source && !Phonebook.Within(folder, source))
                MoveFolder(source, Phonebook.Folder(folder + "/" + source.Split('/')[^1]));
            else
                return;
            // Reached only when something moved; a drop with neither format returns without
            // saving.
            Save();
        }
        catch (Exception exception) { NativeUi.Error(this, exception); }
    }

    /// <summary>True while sessions may open and the captured account is still the signed-in one; revision -1: none captured yet.</summary>
    private bool IsCurrentSession(long revision, string session) =>
        SessionOpeningAllowed && (revision == -1 ||
            revision == Cloud.AccountRevision && session == Cloud.Account.Session && Cloud.SignedIn);
}

/// <summary>
/// ToolStripItem is not a Control, so Controls.Add(item) resolves to the extension below. Each call
/// wraps the item in a new StatusStrip.
/// </summary>
internal static class MainFormControls
{
    /// <summary>Adds a status item to a window as the status bar that holds it.</summary>
    public static void Add(this Control.ControlCollection controls, ToolStripItem item) => controls.Add(new StatusStrip { Items = { item } });
}
