/*
 * Shows one folder of a drive in a grid and lets the user browse, open, download, upload, rename,
 * delete and create folders through engine calls. Load fetches the current path's listing into
 * entries and drops any reply that arrives after a newer Load has started; Show then orders those
 * entries and fills the grid. Each changing action goes through Perform, which disables the
 * new-folder and upload buttons, shows a status message, reports any failure in a dialog and then
 * refreshes a mounted drive. Opening a file downloads it to a fresh temporary folder, hands it to
 * EditedFiles and launches it; save notices from EditedFiles update the status line and reload the
 * folder until the window closes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using static Torvorix.UiHelpers;

namespace Torvorix;

/// <summary>The drive's files, with upload, new folder, open, save-as-copy, rename and delete.</summary>
public sealed class BrowserWindow : Window
{
    private readonly Drive drive;
    /// <summary>
    /// Sorting is done by the Sorting handler and Show rather than by the grid itself, so folders
    /// can stay above files.
    /// </summary>
    private readonly DataGrid table = new()
    {
        AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single,
        HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.None,
        CanUserResizeRows = false, BorderThickness = new Thickness(0)
    };
    /// <summary>
    /// The overlay sits on top of the grid for loading, empty and error text; the status line shows
    /// the hint or the message of the running operation.
    /// </summary>
    private readonly TextBlock status = Text("", 12, wrap: true), overlay = Text("", 14, wrap: true, center: true);
    private readonly Button back, newFolder, upload;
    /// <summary>
    /// The last listing of path, unsorted; Show orders it for display and UploadFiles checks new
    /// names against it.
    /// </summary>
    private List<RemoteEntry> entries = [];
    /// <summary>
    /// Slash-separated folder relative to the drive root, where "" is the root; Join and ParentOf
    /// expect no leading or trailing slash.
    /// </summary>
    private string path = "";
    private string sortColumn = "Name";
    private bool descending;
    /// <summary>
    /// True while Perform runs an operation; only NewFolder and UploadFiles check it.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Counts Load calls so each call can tell whether a newer one has started while it was
    /// waiting.
    /// </summary>
    private int loads;

    public BrowserWindow(Drive drive)
    {
        this.drive = drive;
        Width = 760;
        Height = 520;
        MinWidth = 560;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Name column: the folder or file mark, then the name.
        var mark = new FrameworkElementFactory(typeof(StackPanel));
        mark.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var glyph = new FrameworkElementFactory(typeof(TextBlock));
        glyph.SetBinding(TextBlock.TextProperty, new Binding(nameof(RemoteEntry.Glyph)));
        glyph.SetValue(TextBlock.FontFamilyProperty, IconFont);
        glyph.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(RemoteEntry.Name)));
        mark.AppendChild(glyph);
        mark.AppendChild(name);
        table.Columns.Add(new DataGridTemplateColumn
        {
            Header = Localizer.Translate("Name"), SortMemberPath = nameof(RemoteEntry.Name), Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            CellTemplate = new DataTemplate { VisualTree = mark }
        });
        table.Columns.Add(new DataGridTextColumn { Header = Localizer.Translate("Size"), SortMemberPath = nameof(RemoteEntry.Size), Binding = new Binding(nameof(RemoteEntry.SizeText)), Width = 100 });
        table.Columns.Add(new DataGridTextColumn { Header = Localizer.Translate("Modified"), SortMemberPath = nameof(RemoteEntry.Modified), Binding = new Binding(nameof(RemoteEntry.ModifiedText)), Width = 170 });
        AutomationProperties.SetName(table, Localizer.Translate("Files"));
        table.Sorting += (_, e) =>
        {
            // Marking the event handled stops the grid's own sort. Clicking the current column
            // again flips the direction, and a different column starts ascending: with Name
            // ascending, a click on Name gives Name descending, then a click on Size gives Size
            // ascending.
            e.Handled = true;
            descending = sortColumn == e.Column.SortMemberPath && !descending;
            sortColumn = e.Column.SortMemberPath;
            Show();
        };
        table.MouseDoubleClick += (_, _) => { if (table.SelectedItem is RemoteEntry chosen) Open(chosen); };
        table.PreviewKeyDown += (_, e) =>
        {
            // Handling Enter keeps the grid from also moving the selection down a row.
            if (e.Key == Key.Enter && table.SelectedItem is RemoteEntry chosen) { e.Handled = true; Open(chosen); }
        };
        // With nothing selected the menu is not shown, since every item acts on the selected
        // entry.
        table.ContextMenuOpening += (_, e) => { if (table.SelectedItem is not RemoteEntry) e.Handled = true; };
        table.ContextMenu = Menu();

        // ParentOf of "a/b" is "a" and of "a" is ""; Load disables this button at the root.
        back = Tool("\uE72B", "Back", () => { path = ParentOf(path); Load(); });
        var refresh = Tool("\uE72C", "Refresh", () => Load());
        newFolder = Tool("\uE8F4", "New Folder", NewFolder);
        upload = Tool("\uE898", "Upload", UploadFiles);
        var toolbar = new DockPanel { LastChildFill = false, Margin = new Thickness(10) };
        toolbar.Children.Add(back);
        // Right-docked children stack inward from the right edge, so upload ends up rightmost and
        // refresh leftmost of the three.
        foreach (var button in new[] { upload, newFolder, refresh }) { DockPanel.SetDock(button, Dock.Right); toolbar.Children.Add(button); }

        overlay.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        overlay.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        overlay.TextAlignment = TextAlignment.Center;
        // Letting clicks pass through means the overlay text never blocks the grid underneath.
        overlay.IsHitTestVisible = false;
        overlay.MaxWidth = 420;
        var listing = new Grid();
        listing.Children.Add(table);
        listing.Children.Add(overlay);

        status.Margin = new Thickness(12, 7, 12, 7);
        var layout = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        layout.Children.Add(toolbar);
        layout.Children.Add(status);
        // Added last, the listing fills whatever space the toolbar and status line leave.
        layout.Children.Add(listing);
        Content = layout;
        status.Text = Hint;

        // Saved-file notices; a save rereads this folder. Closing the window unsubscribes.
        EditedFiles.Saving += OnSaving;
        // The events are static, so unsubscribing on Closed stops a closed window from being kept
        // alive and called.
        EditedFiles.Saved += OnSaved;
        Closed += (_, _) => { EditedFiles.Saving -= OnSaving; EditedFiles.Saved -= OnSaved; };
        // The task is not awaited; Load reports its own engine errors on the overlay.
        Load();
    }

    private static string Hint => Localizer.Translate("Files you open and save go back to the server automatically while Torvorix is running.");

    private Connection Connection => drive.Connection;

    // Toolbar buttons: a glyph, then the title.
    private static Button Tool(string glyph, string title, Action click)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = glyph, FontFamily = IconFont, Margin = new Thickness(0, 2, 6, 0) });
        row.Children.Add(Text(title, 13));
        var button = new Button { Content = row, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(4, 0, 0, 0) };
        AutomationProperties.SetName(button, Localizer.Translate(title));
        button.Click += (_, _) => click();
        return button;
    }

    private ContextMenu Menu()
    {
        var menu = new ContextMenu();
        Add("Open", Open);
        Add("Download…", SaveCopy);
        Add("Rename…", Rename);
        Add("Delete…", Delete);
        menu.Items.Add(new Separator());
        foreach (var action in ShareActions.For(Connection))
            Add(action.Title, entry => ShareActions.Run(action.Id, new[] { (drive, entry.Path) }, App.Current.Tray));

        void Add(string title, Action<RemoteEntry> run)
        {
            var item = new MenuItem { Header = Localizer.Translate(title) };
            item.Click += (_, _) => { if (table.SelectedItem is RemoteEntry chosen) run(chosen); };
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>
    /// Join("", "a.txt") gives "a.txt" and Join("docs", "a.txt") gives "docs/a.txt".
    /// </summary>
    private static string Join(string folder, string name) => folder == "" ? name : folder + "/" + name;

    private static string ParentOf(string path) => path.Contains('/') ? path[..path.LastIndexOf('/')] : "";

    /// <summary>The file's modification time as the engine reports it, or null when it reports none.</summary>
    public static async Task<string?> ModTime(Drive drive, string path)
    {
        var result = await Engine.Call("operations/stat", new { fs = drive.Connection.Fs, remote = path });
        // Returns null when the reply has no "item" object or that object has no ModTime.
        return result.TryGetProperty("item", out var item) && item.ValueKind == JsonValueKind.Object && item.TryGetProperty("ModTime", out var time) ? time.GetString() : null;
    }

    /// <summary>Copies a file from the computer to the drive, as one transfer.</summary>
    public static async Task Upload(Drive drive, string local, string path)
    {
        var name = Path.GetFileName(local);
        // The transfer is registered before the copy starts, using the local file's length as its
        // size.
        var transfer = Transfers.Begin(name, drive.Connection.DisplayName, upload: true, new FileInfo(local).Length);
        try
        {
            // The source filesystem is the local directory and the source remote is the bare file
            // name, so the engine copies just that one file to path on the drive.
            await Engine.RunJob("operations/copyfile",
                new Dictionary<string, object> { ["srcFs"] = Path.GetDirectoryName(local)!, ["srcRemote"] = name, ["dstFs"] = drive.Connection.Fs, ["dstRemote"] = path }, transfer);
            transfer.Finish();
        }
        catch (Exception error) { transfer.Finish(error); throw; }
    }

    private async Task Download(RemoteEntry entry, string local)
    {
        var transfer = Transfers.Begin(entry.Name, Connection.DisplayName, upload: false, entry.Size);
        try
        {
            await Engine.RunJob("operations/copyfile",
                new Dictionary<string, object> { ["srcFs"] = Connection.Fs, ["srcRemote"] = entry.Path, ["dstFs"] = Path.GetDirectoryName(local)!, ["dstRemote"] = Path.GetFileName(local) }, transfer);
            transfer.Finish();
        }
        catch (Exception error) { transfer.Finish(error); throw; }
    }

    private async Task Load()
    {
        // This call's number; the current path is captured because path can change while the
        // listing is awaited.
        var load = ++loads;
        var wanted = path;
        // "docs/reports" gives the title "reports – " followed by the connection's name.
        Title = path == "" ? Connection.DisplayName : path[(path.LastIndexOf('/') + 1)..] + " – " + Connection.DisplayName;
        back.IsEnabled = path != "";
        overlay.Text = Localizer.Translate("Loading…");
        // Clearing first means the old folder's rows never show under the new folder's title while
        // loading.
        entries = [];
        table.ItemsSource = null;
        try
        {
            // Only the folder itself is listed, not what lies in its subfolders.
            var result = await Engine.Call("operations/list", new { fs = Connection.Fs, remote = wanted });
            // A newer Load has begun, for example after a double-click into a subfolder, so this
            // reply is dropped.
            if (load != loads) return;
            entries = result.GetProperty("list").EnumerateArray().Select(item =>
            {
                var entry = new RemoteEntry
                {
                    Name = item.GetProperty("Name").GetString()!, Path = item.GetProperty("Path").GetString()!,
                    IsDir = item.GetProperty("IsDir").GetBoolean(), Size = item.GetProperty("Size").GetInt64()
                };
                // Modified stays null when ModTime is missing, cannot be parsed or equals
                // Engine.UnknownDate.
                entry.Modified = item.TryGetProperty("ModTime", out var time) && time.TryGetDateTimeOffset(out var when)
                    && when != Engine.UnknownDate ? when : null;
                return entry;
            }).ToList();
            overlay.Text = entries.Count == 0 ? Localizer.Translate("This folder is empty") : "";
            Show();
        }
        catch (EngineException failed)
        {
            // Only EngineException is caught here, and its message is shown only by the newest
            // load.
            if (load == loads) overlay.Text = Localizer.Translate("Couldn't open this folder\n{0}", failed.Message);
        }
    }

    // Folders first, then files, each group sorted by the clicked column.
    private void Show()
    {
        // Names compare case-insensitively in the current culture; entries with a null Modified
        // sort before dated ones when ascending.
        IEnumerable<RemoteEntry> ordered = sortColumn switch
        {
            nameof(RemoteEntry.Size) => entries.OrderBy(e => e.Size),
            nameof(RemoteEntry.Modified) => entries.OrderBy(e => e.Modified),
            _ => entries.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
        };
        // Reversing before the folder/file split keeps folders first in both directions.
        if (descending) ordered = ordered.Reverse();
        table.ItemsSource = ordered.Where(e => e.IsDir).Concat(ordered.Where(e => !e.IsDir)).ToList();
        // Because the grid does not sort, the header arrows are set here to match sortColumn.
        foreach (var column in table.Columns)
            column.SortDirection = column.SortMemberPath == sortColumn
                ? (descending ? ListSortDirection.Descending : ListSortDirection.Ascending) : null;
    }

    /// <summary>Runs one operation with a working message on the status line, a refresh afterwards, and the server's words on failure.</summary>
    private void Perform(string message, Func<Task> work)
    {
        // The task is discarded; RunWork catches every Exception from work, so the reset steps
        // after the catch run on both success and failure.
        _ = RunWork();

        async Task RunWork()
        {
            busy = true;
            (newFolder.IsEnabled, upload.IsEnabled) = (false, false);
            status.Text = message;
            try
            {
                await work();
            }
            catch (Exception error)
            {
                AppPaths.Write("browser: " + error.Message);
                Confirm(this, "That didn't work", error.Message, "OK");
            }
            busy = false;
            (newFolder.IsEnabled, upload.IsEnabled) = (true, true);
            status.Text = Hint;
            // Refreshes the mounted drive so it reflects the change.
            if (Connection.Mounted) drive.Refresh();
        }
    }

    private void Open(RemoteEntry entry)
    {
        // Folders are opened by moving into them, without going through Perform.
        if (entry.IsDir)
        {
            path = entry.Path;
            Load();
            return;
        }
        Perform(Localizer.Translate("Opening {0}…", entry.Name), async () =>
        {
            var local = await LocalCopy(entry);
            // The server's modification time is read after the download and passed along with the
            // local copy and the remote path.
            EditedFiles.Watch(local, drive, entry.Path, await ModTime(drive, entry.Path));
            // UseShellExecute opens the file with the application Windows associates with its
            // type.
            Process.Start(new ProcessStartInfo(local) { UseShellExecute = true });
        });
    }

    private async Task<string> LocalCopy(RemoteEntry entry)
    {
        // A new GUID folder for each copy means two files with the same name never overwrite each
        // other's local copy.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Torvorix", Guid.NewGuid().ToString("N"))).FullName;
        var local = Path.Combine(folder, entry.Name);
        await Download(entry, local);
        return local;
    }

    /// <summary>Status notices while an edited copy is saved; a finished save reloads the folder.</summary>
    private void OnSaving(string? message) => Dispatcher.Invoke(() => status.Text = message ?? Hint);
    private void OnSaved() => Dispatcher.Invoke(() => Load());

    private void SaveCopy(RemoteEntry entry)
    {
        // Folders have no download.
        if (entry.IsDir) return;
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = entry.Name };
        // ShowDialog returns a nullable bool, so anything but true, including cancel, ends here.
        if (dialog.ShowDialog(this) != true) return;
        Perform(Localizer.Translate("Downloading {0}…", entry.Name), () => Download(entry, dialog.FileName));
    }

    private void NewFolder()
    {
        if (busy) return;
        var name = Ask(this, "New Folder", "");
        // Cancel (null), an empty name or a name containing a slash, which would be read as a
        // nested path, ends here without a call.
        if (name == null || name.Length == 0 || name.Contains('/')) return;
        var target = Join(path, name);
        Perform(Localizer.Translate("Working…"), async () =>
        {
            await Engine.Call("operations/mkdir", new { fs = Connection.Fs, remote = target });
            await Load();
        });
    }

    private void Rename(RemoteEntry entry)
    {
        var name = Ask(this, Localizer.Translate("Rename {0}", entry.Name), entry.Name);
        // An unchanged name is skipped, as are cancel, empty and slash-containing names.
        if (name == null || name.Length == 0 || name.Contains('/') || name == entry.Name) return;
        // The entry stays in its own folder: renaming "docs/a.txt" to "b.txt" targets
        // "docs/b.txt".
        var target = Join(ParentOf(entry.Path), name);
        Perform(Localizer.Translate("Working…"), async () =>
        {
            // Folders move through the drive and files through a single move call that is given
            // 300 seconds.
            if (entry.IsDir) await drive.MoveFolder(entry.Path, target);
            else await Engine.Call("operations/movefile", new { srcFs = Connection.Fs, srcRemote = entry.Path, dstFs = Connection.Fs, dstRemote = target }, 300);
            await Load();
        });
    }

    private void Delete(RemoteEntry entry)
    {
        var detail = entry.IsDir ? "This deletes the folder and everything in it from the server. It can't be undone."
            : "This deletes the file from the server. It can't be undone.";
        if (!Confirm(this, Localizer.Translate("Delete {0}?", entry.Name), detail, "Delete")) return;
        Perform(Localizer.Translate("Deleting {0}…", entry.Name), async () =>
        {
            // The IsDir flag is passed so the drive knows whether it is removing a folder or a
            // file.
            await drive.RemoveRemote(entry.Path, entry.IsDir);
            await Load();
        });
    }

    /// <summary>Uploads the chosen files one after another, each as its own transfer, asking first before replacing files of the same name.</summary>
    private void UploadFiles()
    {
        if (busy) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        var files = dialog.FileNames;
        // Any entry in the current listing, folder or file, whose name matches a chosen file's
        // name ignoring case counts as a replacement: picking "Report.PDF" where "report.pdf"
        // exists asks first.
        var replacing = files.Where(f => entries.Any(e => e.Name.Equals(Path.GetFileName(f), StringComparison.OrdinalIgnoreCase))).ToList();
        if (replacing.Count > 0 && !Confirm(this,
            replacing.Count == 1 ? Localizer.Translate("Replace {0}?", Path.GetFileName(replacing[0])) : Localizer.Translate("Replace {0} files?", replacing.Count),
            "This folder already has files with the same name. Replacing them can't be undone.",
            "Replace")) return;
        // Captured so that browsing elsewhere during the upload does not send later files to
        // another folder.
        var folder = path;
        Perform(Localizer.Translate("Uploading…"), async () =>
        {
            // Files go one at a time; if one fails the loop stops, the final Load is skipped and
            // Perform shows the error.
            foreach (var file in files)
                await Upload(drive, file, Join(folder, Path.GetFileName(file)));
            await Load();
        });
    }
}
