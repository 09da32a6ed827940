/*
 * Builds the viewer's main window, in which a folder tree and a computer list sit side by side.
 * The constructor lays out both controls, lets users drag a computer or folder onto a tree node,
 * and fills the mode strip, context menus, main menu and buttons with handlers. Drops change the
 * shared `computers` collection or the folder layout and then call `Save`. After the window is
 * first shown, it refreshes the list, scans, and refreshes managed entries if the directory is
 * configured. If the command line named a computer, it opens that computer last.
 */
using System.Windows.Forms;
using VelteTix.Shared;
using VelteTix.Shared.Help;
using VelteTix.Shared.Localization;
using QRCoder;

namespace VelteTix.Viewer;

public sealed partial class MainForm {
    private sealed record FolderEntry(string Path);
    /// <summary>
    /// Bundles an open session form with its callbacks and close-state flags.
    /// </summary>
    private sealed class SessionWindow(
        Form form,
        string computerName,
        string kind,
        Func<Task> disconnect,
        RemoteClient? client,
        bool primary,
        string[] keys) {
        internal readonly Form Form = form;
        internal readonly string ComputerName = computerName;
        internal readonly string Kind = kind;
        internal readonly Func<Task> Disconnect = disconnect;
        internal readonly RemoteClient? Client = client;
        internal readonly bool Primary = primary;
        internal readonly string[] Keys = keys;
        internal Action<string>? Disconnected;
        internal bool Disconnecting;
        internal bool CloseApproved;
        internal bool Restoring;
        /// <summary>
        /// When `Client` is null, `Connected` depends only on `Disconnecting`. So a clientless
        /// window that is not disconnecting counts as connected.
        /// </summary>
        internal bool Connected => !Disconnecting && (Client?.IsConnected ?? true);
    }
    public MainForm() : this(Array.Empty<string>()) { }

    public MainForm(string[] arguments) {
        // The id is read here but only used by the `Shown` handler, after the scan has filled
        // `computers`.
        var connectId = CommandLineConnection.Id(arguments, CommandLineConnection.ViewerHelp);
        Text = "VelteTix Viewer";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(790, 620);
        MinimumSize = new Size(910, 600);

        list.View = View.Details;
        list.FullRowSelect = true;
        list.HideSelection = false;
        list.Font = AppFonts.Get("Tahoma", 8.0F);
        list.ShowItemToolTips = true;
        list.AllowDrop = true;
        // In Details view a width of -2 sizes each column to its header text.
        list.Columns.Add("Computer", -2);
        list.Columns.Add("Device", -2);
        list.Columns.Add("Connection", -2);
        list.Columns.Add("User", -2);
        list.Columns.Add("Profile", -2);
        list.ContextMenuStrip = listMenu;
        // The drag carries only the computer's `Id` string. The drop handler looks the computer up
        // again in `computers`.
        list.ItemDrag += (c, d) => {
            if (Selected is Computer computer) {
                list.DoDragDrop(new DataObject("ZALDEREN.RemoteAdmin.Computer", computer.Id), DragDropEffects.Move);
            }
        };
        tree.ItemDrag += (c, d) => {
            // The node's tag holds its folder path. A node whose tag is an empty string cannot be
            // dragged.
            if (d.Item is TreeNode node && node.Tag is string path && path.Length > 0) {
                tree.DoDragDrop(new DataObject("ZALDEREN.RemoteAdmin.Folder", path), DragDropEffects.Move);
            }
        };
        // One handler serves both `DragEnter` and `DragOver` on both controls. It allows Move only
        // when either custom format is present, so all other drag data is refused.
        var dragOver = new DragEventHandler((c, e) =>
            e.Effect = (e.Data?.GetDataPresent("ZALDEREN.RemoteAdmin.Computer") ?? false) ||
                       (e.Data?.GetDataPresent("ZALDEREN.RemoteAdmin.Folder") ?? false)
                ? DragDropEffects.Move
                : DragDropEffects.None
        );
        tree.DragOver += dragOver;
        list.DragOver += dragOver;
        tree.DragEnter += dragOver;
        list.DragEnter += dragOver;
        tree.DragDrop += (c, e) => {
            // `e.X` and `e.Y` are screen coordinates, so they are converted to tree coordinates
            // before hit-testing. A drop on empty space finds no node, and the folder falls back
            // to "".
            var node = tree.GetNodeAt(tree.PointToClient(new(e.X, e.Y)));
            var folder = node?.Tag as string ?? "";
            if (e.Data?.GetData("ZALDEREN.RemoteAdmin.Computer") is string dragged) {
                var dropped = computers.FirstOrDefault(p => p.Id == dragged);
                if (dropped is not null) {
                    // An id that matches no computer is ignored, but `Save` still runs below.
                    dropped.Group = folder;
                }
            } else if (e.Data?.GetData("ZALDEREN.RemoteAdmin.Folder") is string sourceFolder) {
                // When `Phonebook.Within(folder, sourceFolder)` is true, the handler returns
                // before `MoveFolder` and `Save`.
                if (Phonebook.Within(folder, sourceFolder)) {
                    return;
                }
                // Only the last segment of the dragged path is kept and appended to the target.
                // For example, dropping "A/B" on "C" passes "C/B" to `Phonebook.Folder`, while
                // dropping it on empty space passes "/B".
                var sourceLeaf = sourceFolder.Split('/');
                MoveFolder(sourceFolder, Phonebook.Folder(folder + "/" + sourceLeaf[^1]));
            }
            // `Save` runs after either branch. It also runs when the drop carried neither format.
            Save();
        };

        tree.HideSelection = false;
        tree.ShowNodeToolTips = true;
        tree.StateImageList = treeIcons;
        tree.ImageList = treeIcons;
        tree.ContextMenuStrip = foldersMenu;

        split.Dock = DockStyle.Fill;
        split.SplitterWidth = 6;
        var folders = new Panel { Dock = DockStyle.Left, Width = 176 };
        tree.Dock = DockStyle.Fill;
        tree.ItemHeight = 24;
        tree.Font = AppFonts.Get("Microsoft Sans Serif", 9.75F);
        tree.ShowRootLines = false;
        tree.ShowLines = false;
        tree.BackColor = SystemColors.Window;
        tree.BorderStyle = BorderStyle.FixedSingle;
        tree.AfterSelect += (c, d) => RefreshList();
        list.SelectedIndexChanged += (c, d) => UpdateSelection();
        // The picker's index is used directly as an index into `ModeDefinitions`. The items must
        // therefore be added in array order, with `Item2` as the label and `Item1` as the mode.
        foreach (var item in ModeDefinitions) {
            modePicker.Items.Add(item.Item2);
        }
        modePicker.SelectedIndexChanged += (c, d) => {
            // This ignores index changes raised while the language is being applied, so
            // relabelling does not call `SetMode`.
            if (UiText.IsApplyingLanguage) {
                return;
            }
            if (modePicker.SelectedIndex >= 0) {
                SetMode(ModeDefinitions[modePicker.SelectedIndex].Item1);
            }
        };
        VelteTix.Shared.Localization.UiText.Register(this);
        modeStrip.Dock = DockStyle.Top;
        modeStrip.Items.Add(new ToolStripLabel(UiText.T("Mode:")));
        modeStrip.Items.Add(new ToolStripControlHost(modePicker));
        modeStrip.Items.Add(new ToolStripSeparator());
        RefreshMode();

        toolbar.Dock = DockStyle.Bottom;
        quitButton.Dock = DockStyle.Left;
        scanButton.Dock = DockStyle.Left;
        quickButton.Dock = DockStyle.Right;
        quickButton.Size = new Size(150, 42);

        // These commands are appended after the mode label, picker and separator already placed on
        // the strip.
        var viewerCommands = new (string, EventHandler)[] {
            ("QuickSupport", async (c, d) => await OpenQuickSupport()),
            ("Scan", async (c, d) => await Scan()),
            ("IQ", (c, d) => QuickConnect()),
            ("AddPersonal", (c, d) => Add()),
            ("Folder", (c, d) => AddFolder()),
            ("Account", async (c, d) => await Account()),
            ("Remove...", (c, d) => Remove()),
            ("Labels...", (c, d) => Edit()),
        };
        // Each label becomes a strip button that runs its paired handler.
        foreach (var (label, handler) in viewerCommands) {
            modeStrip.Items.Add(label, null, handler);
        }
        foreach (var (label, handler) in new (string, EventHandler)[] {
            ("Open", async (c, d) => await OpenSelected()), ("Edit...", (c, d) => Edit()), ("Remove...", (c, d) => Remove()),
            ("Quick Connect...", (c, d) => QuickConnect()), ("Add personal computer...", (c, d) => Add()), ("New folder...", (c, d) => AddFolder())
        }) {
            listMenu.Items.Add(label, null, handler);
        }
        foldersMenu.Items.Add("New", null, (c, d) => AddFolder());
        foldersMenu.Items.Add("Rename", null, (c, d) => Edit());
        foldersMenu.Items.Add("Delete", null, (c, d) => Remove());
        fileMenu.DropDownItems.Add("Edit...", null, (c, d) => Edit());
        fileMenu.DropDownItems.Add("Scan Active Directory", null, async (c, d) => await Scan());
        fileMenu.DropDownItems.Add("Update list", null, async (c, d) => await RefreshManaged());
        fileMenu.DropDownItems.Add("Close", null, (c, d) => Close());
        // This is the only item here with a keyboard shortcut, Ctrl+Q.
        fileMenu.DropDownItems.Add(new ToolStripMenuItem("Quit", null, async (c, d) => await QuitViewerAsync(), Keys.Control | Keys.Q));
        var tools = menu.Items.Add("Tools") as ToolStripMenuItem ?? new ToolStripMenuItem("Tools");
        var phoneBook = tools.DropDownItems.Add("Phone book") as ToolStripMenuItem ?? new ToolStripMenuItem("Phone book");
        phoneBook.DropDownItems.Add(new ToolStripMenuItem("Import...", null, (c, d) => ImportBook()));
        phoneBook.DropDownItems.Add(new ToolStripMenuItem("Export...", null, (c, d) => ExportBook()));
        tools.DropDownItems.Add("Shortcut on Desktop...", null, (c, d) => Shortcut());
        // Toggling `Panel1Collapsed` hides or shows the panel that holds the folder tree.
        tools.DropDownItems.Add("Show labels", null, (c, d) => split.Panel1Collapsed = !split.Panel1Collapsed);
        tools.DropDownItems.Add("Language", null, (c, d) => UiText.ShowLanguageDialog(this));
        tools.DropDownItems.Add("Fit columns", null, (c, d) => FitColumns());
        // Both the README item and the start item open the same help topic.
        help.DropDownItems.Add("README.txt", null, (c, d) => AppHelp.Show(this, "Viewer", "start"));
        help.DropDownItems.Add("Start here!", null, (c, d) => AppHelp.Show(this, "Viewer", "start"));
        help.DropDownItems.Add("Troubleshooting", null, (c, d) => AppHelp.Show(this, "Viewer", "troubleshooting"));
        help.DropDownItems.Add("Open log", null, (c, d) => OpenLog());
        help.DropDownItems.Add("About VelteTix Viewer", null, (c, d) => UiText.Message(this, UiText.F("VelteTix Viewer\nVersion {0}\n\nContoso Software\ncontoso.example\n\nIndependent implementation. Connects to ZALDEREN Server.\nNative Windows controls; encrypted internet and LAN connections.", ProductInfo.Version), "About VelteTix Viewer", MessageBoxButtons.OK, MessageBoxIcon.Information));

        scanButton.Click += async (c, d) => await Scan();
        openButton.Click += async (c, d) => await OpenSelected();
        quickButton.Click += (c, d) => QuickConnect();
        quitButton.Click += async (c, d) => await QuitViewerAsync();
        UiText.LanguageChanged += RefreshLanguage;
        // `LanguageChanged` is a static event, so it is unsubscribed on dispose. Otherwise the
        // event would keep calling into a disposed form.
        Disposed += (c, d) => UiText.LanguageChanged -= RefreshLanguage;
        FormClosed += (c, d) => cloud?.Dispose();
        list.DoubleClick += async (c, d) => await OpenSelected();
        // Setting `SuppressKeyPress` stops the Enter key from being processed further by the list.
        list.KeyDown += async (c, e) => {
            if (e.KeyCode is Keys.Enter) {
                e.SuppressKeyPress = true;
                await OpenSelected();
            }
        };
        // The steps are awaited in order, so the command-line computer is looked up only after
        // scanning and any managed refresh. If no computer has that id, nothing opens.
        Shown += async (c, d) => {
            RefreshList();
            await Scan();
            ManagedRefreshForcedByManualScanQuery = false;
            if (directory.Configured) {
                await RefreshManaged();
            }
            if (connectId is not null) {
                var computer = computers.FirstOrDefault(c => c.Id == connectId);
                if (computer is not null) {
                    await Open(computer);
                }
            }
        };
        // WinForms docks controls in reverse order of addition. The menu, added last, takes the
        // top edge first, and the mode strip sits below it. The toolbar and status bar dock to
        // their own edges, and `split`, added first, fills what is left.
        folders.Controls.Add(tree);
        split.Panel1.Controls.Add(folders);
        split.Panel2.Controls.Add(list);
        split.SplitterDistance = 176;
        Controls.Add(split);
        Controls.Add(status);
        Controls.Add(toolbar);
        Controls.Add(modeStrip);
        Controls.Add(menu);
        MainMenuStrip = menu;
    }
}
