/*
 * Keeps the main window's folder tree and computer list in step with the in-memory computers,
 * folders and pending managed computers, and saves them to disk. BuildTree builds the folder nodes
 * from the explicit folders, every computer's group and those paths' ancestors, then calls
 * RefreshList, which shows the selected group's child folders and its computers; UpdateSelection
 * then enables the actions and fills the details panel. Add, Edit, Remove, AddFolder and
 * ImportBook change the collections and then call Save, which writes everything and rebuilds the
 * tree on the current group. The glyphs cache feeds both image lists and is redrawn in place when
 * the palette changes.
 */
using System.Drawing;
using System.Windows.Forms;
using VelteTix.Shared;
using VelteTix.Shared.Cloud;
using VelteTix.Shared.Localization;
using VelteTix.Viewer;

namespace VelteTix.Viewer;

public sealed partial class MainForm : Form
{
    private void RefreshLanguage()
    {
        // A language change can arrive after the form has closed or from another thread, so the
        // call is ignored once disposal starts and is re-posted to the UI thread otherwise.
        if (IsDisposed || Disposing)
            return;
        if (InvokeRequired)
        {
            BeginInvoke(RefreshLanguage);
            return;
        }

        // The Id is captured first because BuildTree recreates every list item, which loses the
        // selection. The computer is then found again by Id.
        var selectedId = Selected?.Id;
        BuildTree(Group);
        if (selectedId is not null)
        {
            foreach (ListViewItem item in list.Items)
                if (item.Tag is Computer computer && computer.Id == selectedId)
                {
                    item.Selected = true;
                    item.Focused = true;
                    break;
                }
        }

        // Re-applying the current mode re-translates the mode status text.
        SetMode(mode);
        UpdateSelection();
    }
    /// <summary>
    /// Caches one image per kind and size pair, so each glyph is created only once. The cache owns
    /// these images, and Dispose releases them.
    /// </summary>
    private Image Glyph(string kind, int size = 16)
    {
        if (!glyphs.TryGetValue((kind, size), out var image))
        {
            image = NativeUi.Glyph(kind, size);
            glyphs.Add((kind, size), image);
        }

        return image;
    }

    private void RebuildImageLists()
    {
        // The lists are cleared before the keys are added again. The keys match the ImageKey
        // values used by BuildTree and RefreshList, and the large list has no "all" entry.
        smallIcons.Images.Clear(); largeIcons.Images.Clear();
        smallIcons.Images.Add("computer", Glyph("view", 20));
        smallIcons.Images.Add("folder", Glyph("folder", 20));
        smallIcons.Images.Add("all", Glyph("list", 20));
        largeIcons.Images.Add("computer", Glyph("view", 32));
        largeIcons.Images.Add("folder", Glyph("folder", 32));
    }

    private void RefreshGlyphPalette()
    {
        // Each cached image is redrawn in place rather than replaced, so controls that already
        // hold a reference to it show the new look. SourceCopy makes transparent pixels in the new
        // glyph overwrite the old pixels instead of blending over them.
        foreach (var (key, image) in glyphs)
        {
            using var source = NativeUi.Glyph(key.Kind, key.Size);
            using var graphics = Graphics.FromImage(image);
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            graphics.DrawImageUnscaled(source, Point.Empty);
        }
        RebuildImageLists();
    }

    internal void SelectPreviewComputer()
    {
        // Folder entries come first in the list, so this skips them and takes the first computer.
        var item = list.Items.Cast<ListViewItem>().FirstOrDefault(item => item.Tag is Computer);
        if (item is null)
            return;
        list.SelectedIndices.Clear();
        item.Selected = true; item.Focused = true; item.EnsureVisible(); UpdateSelection();
    }

    /// <summary>
    /// Null when no item or several items are selected, or when the single selected item is a
    /// folder.
    /// </summary>
    private Computer? Selected => list.SelectedItems.Count == 1 ? list.SelectedItems[0].Tag as Computer : null;
    /// <summary>
    /// The root node's tag is "", so an empty group means "All computers".
    /// </summary>
    private string Group => tree.SelectedNode?.Tag as string ?? "";

    private void SetMode(string value)
    {
        mode = value;
        foreach (var (key, item) in modes)
            item.Checked = key == value;
        // The definition index also serves as the picker index. The picker is only assigned when
        // its index differs.
        var index = Array.FindIndex(ModeDefinitions, item => item.Mode == value);
        modeStatus.Text = UiText.T(ModeDefinitions[index].Title);
        if (modePicker.SelectedIndex != index)
            modePicker.SelectedIndex = index;
    }

    private void SetListView(View value)
    {
        list.View = value;
        FitColumns();
    }

    // Keep the details headers usable without adding horizontal scrolling.
    private void FitColumns()
    {
        // Sizing applies only in Details view with exactly four columns and a client width of at
        // least 250 pixels.
        if (list.Columns.Count != 4 || list.View != View.Details || list.ClientSize.Width < 250)
            return;
        var width = list.ClientSize.Width - 5;
        // Worked case: width 800 at 96 DPI gives 795, status min(56, 99) = 56, access 238,
        // description 198, and the name column takes the remaining 303.
        var status = Math.Min(56 * DeviceDpi / 96, width / 8);
        var access = width * 30 / 100;
        var description = width * 25 / 100;
        list.Columns[0].Width = width - access - description - status;
        list.Columns[1].Width = access; list.Columns[2].Width = status; list.Columns[3].Width = description;
    }

    private void BuildTree(string selected = "")
    {
        // While the tree is being rebuilt, RefreshList returns early, and the list is then filled
        // once at the end.
        refreshing = true;
        tree.Nodes.Clear();
        folderNodes.Clear();
        var root = tree.Nodes.Add(UiText.T("All computers")); root.ImageKey = root.SelectedImageKey = "all"; root.Tag = "";
        folderNodes[""] = root;
        // The case-insensitive set merges folder paths that differ only in case.
        var all = new HashSet<string>(folders, StringComparer.OrdinalIgnoreCase);
        all.UnionWith(computers.Select(c => c.Group));
        // The loop iterates over a snapshot because it adds each path's ancestors, as given by
        // Phonebook.Parent until it returns an empty string, to the same set.
        foreach (var path in all.ToArray())
            for (var parent = Phonebook.Parent(path); parent.Length > 0; parent = Phonebook.Parent(parent)) all.Add(parent);
        // Sorting by slash count creates every parent node before its children, which the
        // folderNodes lookup on the next line depends on.
        foreach (var path in all.Where(p => p.Length > 0).OrderBy(p => p.Count(ch => ch == '/')).ThenBy(p => p))
        {
            var parent = folderNodes[Phonebook.Parent(path)];
            var node = parent.Nodes.Add(path.Split('/')[^1]);
            node.Tag = path; node.ImageKey = node.SelectedImageKey = "folder"; node.ToolTipText = path; folderNodes[path] = node;
        }

        root.Expand();
        // Falls back to the root when the requested group no longer exists, for example after a
        // rename or delete.
        tree.SelectedNode = folderNodes.GetValueOrDefault(selected, root);
        tree.SelectedNode.EnsureVisible();
        refreshing = false;
        RefreshList();
    }

    private void RefreshList()
    {
        if (refreshing)
            return;
        list.BeginUpdate();
        list.Items.Clear();
        // Only immediate child folders of the current group are listed, and they are added ahead
        // of the computers.
        foreach (var path in folderNodes.Keys.Where(p => p.Length > 0 && Phonebook.Parent(p).Equals(Group, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p))
        {
            var item = new ListViewItem(path.Split('/')[^1], "folder") { Tag = new FolderEntry(path), ToolTipText = path };
            item.SubItems.AddRange(new[] { UiText.T("Folder"), "", "" });
            list.Items.Add(item);
        }
        // At the root, every computer is shown whatever its group. Elsewhere, only computers whose
        // group matches exactly are shown, not those in subfolders.
        var visible = computers.Where(c => Group.Length == 0 || c.Group.Equals(Group, StringComparison.OrdinalIgnoreCase)).OrderBy(c => c.Name).ToArray();
        foreach (var computer in visible)
        {
            var item = new ListViewItem(computer.Name, "computer") { Tag = computer, ToolTipText = computer.CloudConnection ? UiText.F("Saved cloud connection · {0}", computer.Group) : computer.Endpoint };
            // Cloud connections show a fixed service label and an empty port. Computers with no
            // availability entry show "Not checked".
            item.SubItems.AddRange([computer.CloudConnection ? "ZALDEREN Cloud" : computer.Host, computer.CloudConnection ? "" : computer.Port.ToString(), UiText.T(availability.GetValueOrDefault(computer, "Not checked"))]);
            list.Items.Add(item);
        }
        list.EndUpdate();
        groupTitle.Text = Group.Length == 0 ? UiText.T("All computers") : Group.Split('/')[^1];
        itemCount.Text = UiText.F("Saved computers: {0}", visible.Length);
        // Counts all list items including folders, unlike the computer count above.
        status.Text = UiText.F("Address-book items: {0}", list.Items.Count);
        FitColumns();
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        // selectedActions need exactly one item of either kind, while computerActions need that
        // item to be a computer.
        var one = list.SelectedItems.Count == 1;
        foreach (var item in selectedActions)
            item.Enabled = one;
        foreach (var item in computerActions)
            item.Enabled = Selected is not null;
        connectButton.Enabled = Selected is not null;
        propertiesButton.Enabled = one;
        if (Selected is { } computer)
        {
            selectedName.Text = computer.Name;
            selectedDescription.Text = computer.CloudConnection
                ? UiText.F("Saved cloud connection · {0}", UiText.T(availability.GetValueOrDefault(computer, "Presence not checked")))
                : UiText.F("{0}:{1} · Direct connection", computer.Host, computer.Port);
        }
        else if (one && list.SelectedItems[0].Tag is FolderEntry folder)
        {
            selectedName.Text = folder.Path.Split('/')[^1];
            selectedDescription.Text = UiText.T("Address-book folder · Double-click to open");
        }
        else
        {
            selectedName.Text = UiText.T("Select a computer");
            selectedDescription.Text = UiText.T("Choose a saved connection, or add a computer by share code.");
        }
    }


    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            DisposeManagedComputers();
            DisposeLifecycle();
            smallIcons.Dispose(); largeIcons.Dispose();
            foreach (var image in glyphs.Values)
                image.Dispose();
            glyphs.Clear();
        }
        base.Dispose(disposing);
    }

    private void Save()
    {
        try
        {
            // Every computer's group is recorded as an explicit folder, so the folder remains
            // after its last computer moves out.
            folders.UnionWith(computers.Select(c => c.Group).Where(g => g.Length > 0));
            // Pending managed computers are saved too. When Ids match case-insensitively, only the
            // first entry is kept, so entries from computers take precedence.
            AddressBook.Save(computers.Concat(pendingManagedComputers).GroupBy(c => c.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()));
            AddressBook.SaveFolders(folders);
            BuildTree(Group);
        }
        catch (Exception exception) { NativeUi.Error(this, exception); }
    }

    private void Add()
    {
        // A new computer starts in the group currently shown.
        using var dialog = new ConnectionForm(new Computer { Name = "", Group = Group }, false);
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            computers.Add(dialog.Computer);
            Save();
        }
    }

    private void Edit()
    {
        if (list.SelectedItems.Count == 1 && list.SelectedItems[0].Tag is FolderEntry folder)
        {
            using var prompt = new TextPrompt("Rename folder", "New folder name:");
            if (prompt.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(prompt.Value))
            {
                try
                {
                    // The renamed folder stays under the same parent. Any exception from building
                    // the path, moving or saving is reported, not thrown.
                    MoveFolder(folder.Path, Phonebook.Folder(Phonebook.Parent(folder.Path) + "/" + prompt.Value));
                    Save();
                }
                catch (Exception exception) { NativeUi.Error(this, exception); }
            }
            return;
        }

        if (Selected is not { } computer)
            return;
        using var dialog = new ConnectionForm(computer, false);
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // The entry is replaced at the old object's position because the dialog may return a
            // different object.
            computers[computers.IndexOf(computer)] = dialog.Computer;
            Save();
        }
    }

    private void Remove()
    {
        if (list.SelectedItems.Count == 1 && list.SelectedItems[0].Tag is FolderEntry folder)
        {
            if (UiText.Message(this, "Delete this address-book folder and its saved connections?", "Delete folder", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                // Removes computers and folders that Phonebook.Within places under the deleted
                // folder.
                computers.RemoveAll(c => Phonebook.Within(c.Group, folder.Path));
                folders.RemoveWhere(f => Phonebook.Within(f, folder.Path));
                Save();
            }
            return;
        }

        if (Selected is { } computer && UiText.Message(this, UiText.F("Delete '{0}' from the address book?", computer.Name), "VelteTix Viewer", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
        {
            computers.Remove(computer);
            Save();
        }
    }

    private void AddFolder()
    {
        using var prompt = new TextPrompt("New Folder", "Folder name:");
        if (prompt.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(prompt.Value))
            return;
        try
        {
            var folder = Phonebook.Folder(Group + "/" + prompt.Value);
            folders.Add(folder);
            Save();
            // Save has just rebuilt the tree, so the new folder's node exists and can be selected.
            tree.SelectedNode = folderNodes[folder];
        }
        catch (Exception exception) { NativeUi.Error(this, exception); }
    }

    private void MoveFolder(string source, string destination)
    {
        if (source == destination)
            return;
        foreach (var folder in folders.Where(f => Phonebook.Within(f, source)).ToArray())
        {
            folders.Remove(folder);
            // Swaps the prefix: with source "Office" and destination "Work", "Office/Lab" becomes
            // "Work/Lab".
            folders.Add(destination + folder[source.Length..]);
        }
        // Ensures the destination exists even when the source itself was not an explicit folder.
        folders.Add(destination);
        foreach (var computer in computers.Where(c => Phonebook.Within(c.Group, source)))
            computer.Group = destination + computer.Group[source.Length..];
    }

    private void ExportBook()
    {
        using var dialog = new SaveFileDialog { Filter = "ZALDEREN address book (*.adlbook)|*.adlbook", FileName = "ZALDEREN computers.adlbook" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        // Only the computers list is exported; pending managed computers are left out.
        try
        { Phonebook.Export(dialog.FileName, computers.ToArray(), folders.ToArray()); }
        catch (Exception exception) { NativeUi.Error(this, exception); }
    }

    private void ImportBook()
    {
        using var dialog = new OpenFileDialog { Filter = "ZALDEREN address book (*.adlbook)|*.adlbook" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        try
        {
            var imported = Phonebook.Import(dialog.FileName);
            foreach (var computer in imported.Computers)
                if (!computers.Any(existing => existing.Id == computer.Id) && !pendingManagedComputers.Any(existing => existing.Id == computer.Id))
                {
                    if (IsAccountComputer(computer)) pendingManagedComputers.Add(computer); else computers.Add(computer);
                }
            folders.UnionWith(imported.Folders);
            Save();
            RequestManagedRefreshIfSignedIn();
        }
        catch (Exception exception) { NativeUi.Error(this, exception); }
    }
}
