using System.Diagnostics;
using System.Reflection;
using VelteTix.Shared;
using VelteTix.Shared.Localization;

namespace VelteTix.Viewer.Tests;

/// <summary>The Viewer's data folder for the test run: a temporary XDG_CONFIG_HOME, emptied before each test, removed after each class.</summary>
public sealed class TestHome : IDisposable
{
    /// <summary>
    /// The GUID keeps parallel or repeated test runs from sharing a data folder.
    /// </summary>
    private static readonly string home = Path.Combine(Path.GetTempPath(), "veltetix-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The static constructor sets the variable before any test in the class first touches
    /// TestHome.
    /// </summary>
    static TestHome() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);

    internal static void Fresh()
    {
        // Only the Viewer's own folder is removed, so each test starts with an empty address book.
        if (Directory.Exists(AppFiles.Root)) Directory.Delete(AppFiles.Root, true);
        // The tests match English menu and dialog text, so the language is reset every time.
        UiText.Select("en", false);
    }

    public void Dispose()
    {
        if (Directory.Exists(home)) Directory.Delete(home, true);
    }
}

/// <summary>The address-book window's jobs, driven through its own menus and dialogs as a user does.</summary>
public sealed class MainWindowTests : IClassFixture<TestHome>
{
    private const string Pin = "AB12CD34EF56AB12CD34EF56AB12CD34EF56AB12CD34EF56AB12CD34EF56AB12";

    public MainWindowTests() => TestHome.Fresh();

    /// <summary>Answers a message box, noting what it said.</summary>
    private static Func<Form, bool> Box(Action<string> said) => box =>
    {
        // Other dialogs are left for another handler, since false means "not answered".
        if (box.GetType().Name != "MessageBoxForm") return false;
        said(UiThread.Said(box));
        return Press(box, "OK");
    };

    private static ToolStripMenuItem Menu(Form form, params string[] path)
    {
        var items = form.MainMenuStrip!.Items;
        ToolStripMenuItem item = null!;
        foreach (var text in path)
        {
            // Menu texts carry & mnemonic markers: "&File" matches "File". The first match is
            // taken at each level.
            item = items.OfType<ToolStripMenuItem>().First(i => i.Text.Replace("&", "") == text);
            items = item.DropDownItems;
        }
        return item;
    }

    private static ListView List(Form form) => All(form).OfType<ListView>().First();
    private static TreeView Tree(Form form) => All(form).OfType<TreeView>().First();

    private static void Select(Form form, string text)
    {
        var list = List(form);
        // Earlier selections are cleared, so the menu command acts on this one item only.
        list.SelectedItems.Clear();
        list.Items.Cast<ListViewItem>().First(i => i.Text == text).Selected = true;
    }

    /// <summary>
    /// Answer is reset after each job, so one test's dialog handler never answers the next test's
    /// dialogs.
    /// </summary>
    private static T With<T>(Func<MainForm, T> job)
    {
        try
        {
            return UiThread.Run(() =>
            {
                var form = new MainForm(null, "control");
                try { form.Show(); return job(form); }
                finally { form.Dispose(); UiThread.Answer = null; }
            });
        }
        catch (TimeoutException) { throw new TimeoutException("The window's job did not finish; dialogs: " + string.Join(" | ", UiThread.Seen)); }
    }

    /// <summary>Answers Connection Properties with a direct computer.</summary>
    private static Func<Form, bool> Properties(string name, string host, string folder = "") => dialog =>
    {
        if (dialog is not ConnectionForm) return false;
        // Unnamed controls get a random key, so several empty names do not make ToDictionary
        // throw.
        var fields = All(dialog).ToDictionary(c => c.Name.Length > 0 ? c.Name : Guid.NewGuid().ToString());
        fields["connectionName"].Text = name;
        fields["connectionHost"].Text = host;
        fields["connectionGroup"].Text = folder;
        fields["connectionUsername"].Text = "admin";
        fields["serverFingerprint"].Text = Pin;
        return Press(dialog, "OK");
    };

    private static Func<Form, bool> Answer(string button, string? text = null) => dialog =>
    {
        // With text, only a TextPrompt is filled and answered. Without text, the button is pressed
        // on any dialog that has it.
        if (text is not null && dialog is TextPrompt) All(dialog).OfType<TextBox>().First().Text = text;
        return (text is null || dialog is TextPrompt) && Press(dialog, button);
    };

    [Fact]
    public void StartsToTheAddressBookWindow()
    {
        var (title, root, columns, modes) = With(form => (form.Text, Tree(form).Nodes[0].Text, List(form).Columns.Count,
            All(form).OfType<ComboBox>().First().Items.Count));
        // The list shows 4 columns, and the mode picker offers 8 modes.
        Assert.Equal(("VelteTix Viewer", "All computers", 4, 8), (title, root, columns, modes));
    }

    [Fact]
    public void AddsEditsAndRemovesAComputer()
    {
        var names = With(form =>
        {
            UiThread.Answer = Properties("Office PC", "192.168.1.20");
            Menu(form, "File", "New computer...").PerformClick();
            var added = List(form).Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text).ToArray();
            Select(form, "Office PC");
            UiThread.Answer = Properties("Reception", "reception.example");
            Menu(form, "Computer", "Properties...").PerformClick();
            var edited = List(form).Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text).ToArray();
            Select(form, "Reception");
            UiThread.Answer = Answer("Yes");
            Menu(form, "Computer", "Remove...").PerformClick();
            return (added, edited, left: List(form).Items.Count);
        });
        Assert.Equal(["Office PC 192.168.1.20"], names.added);
        Assert.Equal(["Reception reception.example"], names.edited);
        Assert.Equal(0, names.left);
    }

    [Fact]
    public void FoldersAreMadeRenamedFilledAndDeleted()
    {
        var seen = With(form =>
        {
            UiThread.Answer = Properties("Office PC", "192.168.1.20");
            Menu(form, "File", "New computer...").PerformClick();
            UiThread.Answer = Answer("OK", "Branch");
            Menu(form, "File", "New folder...").PerformClick();
            // A new folder is selected in the tree, and its node's Tag holds the folder's path.
            var made = (string)Tree(form).SelectedNode.Tag;
            Tree(form).SelectedNode = Tree(form).Nodes[0];
            Select(form, "Branch");
            UiThread.Answer = Answer("OK", "Head office");
            // Properties on a selected folder opens a text prompt and renames the folder.
            Menu(form, "Computer", "Properties...").PerformClick();
            var computer = AddressBook.Load().Single();
            // This performs a drop directly, with the computer's id as the dragged data.
            form.MoveInto("Head office", new DataObject("ZALDEREN.RemoteAdmin.Computer", computer.Id));
            var filed = AddressBook.Load().Single().Group;
            Tree(form).SelectedNode = Tree(form).Nodes[0];
            Select(form, "Head office");
            UiThread.Answer = Answer("Yes");
            Menu(form, "Computer", "Remove...").PerformClick();
            // Removing the folder leaves no folders and no computers, as the asserts below
            // require.
            return (made, folders: AddressBook.LoadFolders().ToArray(), filed, left: AddressBook.Load().Count);
        });
        Assert.Equal("Branch", seen.made);
        Assert.Equal("Head office", seen.filed);
        Assert.Empty(seen.folders);
        Assert.Equal(0, seen.left);
    }

    [Fact]
    public void ExportsAndImportsAnAddressBook()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".adlbook");
        Func<Form, bool> fileDialog = dialog =>
        {
            var label = All(dialog).OfType<Label>().FirstOrDefault(l => l.Text == "File name:");
            if (label is null) return false;
            // The file-name box is taken as the combo box closest in height to the "File name:"
            // label.
            All(dialog).OfType<ComboBox>().OrderBy(c => Math.Abs(c.Top - label.Top)).First().Text = file;
            return Press(dialog, dialog.Text == "Save As" ? "Save" : "Open");
        };
        With(form =>
        {
            UiThread.Answer = Properties("Office PC", "192.168.1.20", "Office/Floor 2");
            Menu(form, "File", "New computer...").PerformClick();
            UiThread.Answer = fileDialog;
            Menu(form, "File", "Export address book...").PerformClick();
            return true;
        });
        Assert.True(File.Exists(file));
        // The data folder is wiped between export and import, so everything listed afterwards came
        // from the file.
        TestHome.Fresh();
        var imported = With(form =>
        {
            UiThread.Answer = fileDialog;
            Menu(form, "File", "Import address book...").PerformClick();
            return (names: List(form).Items.Cast<ListViewItem>().Select(i => i.Text).ToArray(), AddressBook.Load().Single().Group);
        });
        File.Delete(file);
        Assert.Contains("Office PC", imported.names);
        // The nested folder path must survive the export and import unchanged.
        Assert.Equal("Office/Floor 2", imported.Group);
    }

    [Fact]
    public void TheAddressBookIsSavedAcrossRestarts()
    {
        With(form =>
        {
            UiThread.Answer = Properties("Office PC", "192.168.1.20", "Office");
            Menu(form, "File", "New computer...").PerformClick();
            return true;
        });
        // A second MainForm stands for a restart; the saved folder must appear under the root
        // node.
        var again = With(form => (Tree(form).Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text).Single(),
            List(form).Items.Cast<ListViewItem>().Count(i => i.Text == "Office PC")));
        Assert.Equal(("Office", 1), again);
    }

    [Fact]
    public void PicksAModeAndAListView()
    {
        var picked = With(form =>
        {
            Menu(form, "View", "Terminal").PerformClick();
            Menu(form, "View", "Small icons").PerformClick();
            var picker = All(form).OfType<ComboBox>().First();
            // Picking index 1 in the picker checks "View only" and unchecks the Terminal mode
            // chosen above.
            picker.SelectedIndex = 1;
            return (terminal: Menu(form, "View", "Terminal").Checked, view: List(form).View, picker: picker.Text, viewOnly: Menu(form, "View", "View only").Checked);
        });
        Assert.False(picked.terminal);
        Assert.True(picked.viewOnly);
        Assert.Equal((View.SmallIcon, "View only"), (picked.view, picked.picker));
    }

    [Fact]
    public void RenderCommandsWritePicturesOfTheirWindows()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "VelteTix Viewer.exe");
        foreach (var command in new[] { "preview", "connection", "account", "plans", "pair" })
        {
            var png = Path.Combine(Path.GetTempPath(), command + Guid.NewGuid().ToString("N") + ".png");
            // Each command runs the Viewer in its own process, with a 60 second limit.
            using var run = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --render-{command} \"{png}\"") { UseShellExecute = false })!;
            Assert.True(run.WaitForExit(60000) && run.ExitCode == 0, command);
            using (var picture = new Bitmap(png))
            {
                // 400 pixels are sampled on strides 37 and 53 wrapped to the picture's size. More
                // than 3 distinct colours means the picture is not blank.
                var colours = Enumerable.Range(0, 400).Select(i => picture.GetPixel(i * 37 % picture.Width, i * 53 % picture.Height)).Distinct().Count();
                Assert.True(picture.Width > 300 && colours > 3, command);
            }
            File.Delete(png);
        }
    }

    [Fact]
    public void SwitchingLanguageChangesTheWindowsText()
    {
        var texts = With(form =>
        {
            UiThread.Answer = dialog =>
            {
                if (All(dialog).OfType<ListBox>().FirstOrDefault() is not { } languages) return false;
                languages.SelectedItem = "Deutsch";
                return Press(dialog, "OK");
            };
            Menu(form, "Help", "Language...").PerformClick();
            var german = (form.MainMenuStrip!.Items[0].Text, Tree(form).Nodes[0].Text, All(form).OfType<ComboBox>().First().Text);
            // The window's text follows the new language without reopening, as the English menu
            // text read next shows.
            UiText.Select("en", false);
            return (german, english: form.MainMenuStrip.Items[0].Text);
        });
        Assert.Equal(("&Datei", "Alle Computer", "Steuern"), texts.german);
        Assert.Equal("&File", texts.english);
    }

    [Fact]
    public void OpensEachHelpTopicAndAbout()
    {
        var seen = With(form =>
        {
            var titles = new List<string>();
            foreach (var topic in new[] { "User guide", "Troubleshooting", "Support tools" })
            {
                Menu(form, "Help", topic).PerformClick();
                // Last picks the help window just opened.
                var help = Application.OpenForms.Cast<Form>().Last(f => f.Text.StartsWith("VelteTix Help"));
                titles.Add(help.Text + "|" + All(help).OfType<TextBox>().Single().Text.Length);
                help.Close();
            }
            string about = "";
            UiThread.Answer = Box(text => about = text);
            Menu(form, "Help", "About VelteTix Viewer").PerformClick();
            return (titles, about);
        });
        // The topic's title follows the em dash; "User guide" opens "Start here".
        Assert.Equal(["Start here", "Troubleshooting", "Support tools"], seen.titles.Select(t => t.Split('—')[1].Split('|')[0].Trim()));
        Assert.All(seen.titles, t => Assert.True(int.Parse(t.Split('|')[1]) > 300));
        Assert.Contains("Version " + ProductInfo.Version, seen.about);
    }

    [Fact]
    public void HidesToTheTrayAndRestoresFromItsMenu()
    {
        var states = With(form =>
        {
            Menu(form, "File", "Hide to tray").PerformClick();
            var hidden = form.Visible;
            var tray = Field<ContextMenuStrip>(form, "trayMenu");
            tray.Items.Cast<ToolStripItem>().First(i => i.Text == "Open Viewer").PerformClick();
            return (hidden, form.Visible, items: tray.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
        });
        Assert.Equal((false, true), (states.hidden, states.Visible));
        Assert.Contains("Quit Viewer", states.items);
    }

    [Fact]
    public void ASecondLaunchHandsItsConnectionToTheFirst()
    {
        var handed = new TaskCompletionSource<ViewerLaunchRequest>();
        // This acquires the single instance; a further TryAcquire in this process must return
        // null.
        var first = UiThread.Run(() => ViewerUiInstance.TryAcquire(handed.SetResult))!;
        try
        {
            Assert.Null(UiThread.Run(() => ViewerUiInstance.TryAcquire(_ => { })));
            var exe = Path.Combine(AppContext.BaseDirectory, "VelteTix Viewer.exe");
            // The second launch must exit cleanly after passing its id and mode to the first
            // instance's callback.
            using var second = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --connect-id 310e93019c6c49208ab2a45d3c672603 --mode view") { UseShellExecute = false })!;
            Assert.True(second.WaitForExit(30000) && second.ExitCode == 0);
            Assert.True(handed.Task.Wait(5000));
            Assert.Equal(new ViewerLaunchRequest("310e93019c6c49208ab2a45d3c672603", "view"), handed.Task.Result);
        }
        finally { UiThread.Run(() => { first.Dispose(); return true; }); }
    }

    [Fact]
    public void TheUpdateStatusRefusesStartWhileInstallingAndCountsDownWhenDue()
    {
        var status = UpdateNotification.StatusFile;
        // The folder is removed afterwards only if this test created it.
        var created = !Directory.Exists(Path.GetDirectoryName(status));
        Directory.CreateDirectory(Path.GetDirectoryName(status)!);
        void Write(string state, int seconds) => File.WriteAllText(status,
            $$"""{"Schema":1,"State":"{{state}}","Version":"2.1.0","DeadlineUtc":"{{DateTimeOffset.UtcNow.AddSeconds(seconds):O}}","Message":"Update {{state}}."}""");
        try
        {
            Write("installing", 600);
            string refused = "";
            UiThread.Answer = Box(text => refused = text);
            var main = typeof(MainForm).Assembly.GetType("VelteTix.Viewer.Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
            // While an update is installing, Main shows the status message in a box and must not
            // open the window.
            UiThread.Run(() => main.Invoke(null, [Array.Empty<string>()]));
            Write("available", 60);
            var notice = With(form =>
            {
                using var monitor = UpdateNotification.Start(form);
                var deadline = DateTime.UtcNow.AddSeconds(5);
                // Messages are pumped for up to 5 seconds, so the update notice can appear.
                while (DateTime.UtcNow < deadline && !Application.OpenForms.Cast<Form>().Any(f => f.Text == "VelteTix update"))
                    Application.DoEvents();
                var shown = Application.OpenForms.Cast<Form>().First(f => f.Text == "VelteTix update");
                return string.Join(" ", All(shown).Select(c => c.Text));
            });
            Assert.Equal("Update installing.", refused);
            // A second may pass between writing the deadline and showing it, so 59 and 60 are both
            // accepted.
            Assert.Matches(@"Update available\. Version 2\.1\.0 is installed in (59|60) seconds\.", notice);
        }
        finally
        {
            File.Delete(status);
            if (created) Directory.Delete(Path.GetDirectoryName(status)!);
        }
    }

    [Fact]
    public void ShortcutAndOpenLogReportTheShellsError()
    {
        var errors = With(form =>
        {
            UiThread.Answer = Properties("Office PC", "192.168.1.20");
            Menu(form, "File", "New computer...").PerformClick();
            Select(form, "Office PC");
            var said = new List<string>();
            UiThread.Answer = Box(said.Add);
            Menu(form, "Computer", "Desktop shortcut").PerformClick();
            Menu(form, "Help", "Open log").PerformClick();
            return said;
        });
        // Each command's failure text appears in a message box.
        Assert.Equal(["Unmanaged activation is not supported", "Cannot find the specified file"], errors);
        // The session log must still exist in the data folder after opening it fails.
        Assert.True(File.Exists(Path.Combine(AppFiles.Root, "sessions.log")));
    }
}
