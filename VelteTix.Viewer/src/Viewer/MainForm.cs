/*
 * Holds the state of the viewer's main window: the folder tree, the computer list and its icon
 * lists, status and mode controls, the open session windows, the tray icon and the timer and
 * cancellation sources for managed sync. Most fields are created when the form is built, while the
 * workspace behind Cloud is made only on first use.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelteTix.Shared;

namespace VelteTix.Viewer;

public sealed partial class MainForm : Form
{
    private readonly List<Computer> computers;
    private readonly HashSet<string> folders;
    private readonly Dictionary<string, TreeNode> folderNodes = new();
    /// <summary>
    /// HideSelection is false, so the chosen folder stays highlighted after focus moves to the
    /// list.
    /// </summary>
    private readonly TreeView tree = new() { Dock = DockStyle.Fill, HideSelection = false, ItemHeight = 26, Indent = 24, BackColor = WorkstationStyle.Rail, ForeColor = WorkstationStyle.Text, BorderStyle = BorderStyle.None };
    /// <summary>
    /// With Sorting set to Descending, the list orders its items by text from Z to A as they are
    /// added.
    /// </summary>
    private readonly ListView list = new() { View = View.LargeIcon, Dock = DockStyle.Fill, FullRowSelect = true, GridLines = false, HideSelection = false, MultiSelect = true, Sorting = SortOrder.Descending, BackColor = WorkstationStyle.Surface, ForeColor = WorkstationStyle.Text, BorderStyle = BorderStyle.None };
    /// <summary>
    /// FixedPanel.Panel1 keeps the first panel's width the same when the window is resized, so only
    /// the second panel grows or shrinks.
    /// </summary>
    private readonly SplitContainer split = new() { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterWidth = 8, BackColor = WorkstationStyle.Backdrop };
    /// <summary>
    /// Spring makes this label fill the status strip's spare width.
    /// </summary>
    private readonly ToolStripStatusLabel status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStripStatusLabel modeStatus = new() { AutoSize = true };
    private readonly Dictionary<string, ToolStripMenuItem> modes = new();
    private readonly Dictionary<Computer, string> availability = new();
    private readonly List<ToolStripItem> selectedActions = new();
    private readonly List<ToolStripItem> computerActions = new();
    /// <summary>
    /// Caches one image for each pair of kind and pixel size, so a glyph asked for twice at the
    /// same size is kept under one key.
    /// </summary>
    private readonly Dictionary<(string Kind, int Size), Image> glyphs = new();
    /// <summary>
    /// Depth32Bit keeps the alpha channel, so icons with transparent edges draw cleanly on the
    /// coloured backgrounds.
    /// </summary>
    private readonly ImageList smallIcons = new() { ImageSize = new Size(24, 24), ColorDepth = ColorDepth.Depth32Bit };
    private readonly ImageList largeIcons = new() { ImageSize = new Size(40, 40), ColorDepth = ColorDepth.Depth32Bit };
    private readonly ComboBox modePicker = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 258, Font = new Font("Segoe UI", 10) };
    private readonly Button connectButton = new() { Text = "&Connect", Width = 124 };
    private readonly Button propertiesButton = new() { Text = "Propert&ies", Width = 124 };
    private readonly Label selectedName = new() { AutoSize = true, Font = new Font("Segoe UI", 12, FontStyle.Bold), ForeColor = WorkstationStyle.Text };
    private readonly Label selectedDescription = new() { AutoSize = false, Height = 22, ForeColor = WorkstationStyle.SecondaryText };
    private readonly Label groupTitle = new() { AutoSize = true, Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = WorkstationStyle.Text };
    private readonly Label itemCount = new() { AutoSize = true, ForeColor = WorkstationStyle.SecondaryText };
    private string mode;
    private bool refreshing;
    private CloudWorkspace cloud;
    private bool opening;
    private readonly List<Form> sessionWindows = new();
    private readonly IConnectionLicenceGate hardwareLicence = new ConnectionLicenceGate();
    private QuickVisitForm quickVisit;
    private readonly Dictionary<Form, SessionWindow> activeWindows = new();
    private NotifyIcon tray;
    private ContextMenuStrip trayMenu;
    private WindowTrayState trayState;
    private bool exitReady, quitting, noticeShown;
    private readonly List<Computer> pendingManagedComputers = new();
    /// <summary>
    /// The timer's Interval is in milliseconds, so 1000 means it ticks once a second. It stays
    /// stopped until something starts it.
    /// </summary>
    private readonly System.Windows.Forms.Timer managedSyncTimer = new() { Interval = 1000 };
    private readonly CancellationTokenSource managedSyncLifetime = new();
    private CancellationTokenSource managedSyncRequest;
    private Task managedSyncTask;
    private bool managedSyncRequested, managedSyncDisposed;

    /// <summary>
    /// The workspace is created on first access. AccountChanged is subscribed inside the null
    /// check, so the handler is attached once and not on every read.
    /// </summary>
    private CloudWorkspace Cloud { get { if (cloud == null) { cloud = new CloudWorkspace(); cloud.AccountChanged += AccountChanged; } return cloud; } }
}
