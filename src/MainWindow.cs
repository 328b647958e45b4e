/*
 * Builds the app's main window: a sidebar list of connections with a detail pane for the selected
 * one, plus whole-window pages for settings, transfers and a two-screen onboarding. The list is
 * rebuilt from App.Drives whenever App raises DrivesChanged. Selecting a row stores its drive in
 * `shown` and rebuilds the detail pane, and Fill uses that field to keep the same drive selected
 * across rebuilds. Rows and the detail pane listen to their drive's PropertyChanged only while
 * loaded, and they update through the dispatcher. Every page change goes through Present, which
 * sets Content and refreshes the automation tree, while renaming, mounting, drive letters, public
 * addresses and removal are handed to App.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Torvorix;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Typed access to the running application, through which the drive list, mounting, renaming
    /// and page switching are reached.
    /// </summary>
    static App App => App.Current;

    /// <summary>
    /// Sidebar list; each item is a ListBoxItem whose Tag holds its Drive, and Select, Fill and
    /// ShowDetail all rely on that.
    /// </summary>
    readonly ListBox list = new() { BorderThickness = new(0), Background = Brushes.Transparent,
        HorizontalContentAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Right-hand pane whose content ShowDetail replaces on every selection change.
    /// </summary>
    readonly ContentControl detail = new();
    /// <summary>
    /// Drive currently in the detail pane, or null; Fill falls back to it to restore the selection
    /// after rebuilding the list.
    /// </summary>
    Drive? shown;
    /// <summary>
    /// The connections layout of list, divider and detail, kept so it can be put back as Content
    /// after a settings, transfers or onboarding page.
    /// </summary>
    readonly Grid split;
    /// <summary>
    /// Settings and transfers pages are created once and reused, which is why Swap detaches a page
    /// from its previous host before adding it again.
    /// </summary>
    readonly SettingsPage settings = new();
    readonly TransfersPage transfers = new();

    /// <summary>
    /// Builds the connections layout, hooks drive list changes and fills the list once; a first run
    /// with no drives shows the welcome screen in place of the layout.
    /// </summary>
    public MainWindow()
    {
        Title = "Torvorix";
        Width = 860; Height = 600;
        MinWidth = 720; MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        AutomationProperties.SetName(list, Localizer.Translate("Connections"));
        list.SelectionChanged += (_, _) => ShowDetail();

        var add = new Button { Content = Localizer.Translate("Add Connection"), HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new(12, 8, 12, 8), Margin = new(10) };
        add.SetResourceReference(StyleProperty, "AccentButtonStyle");
        add.Click += (_, _) => Add();

        var transfersButton = UiHelpers.Action("Transfers", () => App.ShowTransfers(), false, false);
        var settingsButton = UiHelpers.Action("Settings", () => App.ShowSettings(Settings.General), false, false);
        settingsButton.Margin = transfersButton.Margin = new Thickness(0);
        transfersButton.HorizontalAlignment = settingsButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        transfersButton.Padding = settingsButton.Padding = new Thickness(4, 6, 4, 6);
        // Two equal star columns with an 8-pixel gap between them, so the Transfers and Settings
        // buttons split the sidebar width evenly.
        var bottom = new Grid { Margin = new Thickness(10, 0, 10, 10) };
        bottom.ColumnDefinitions.Add(new ColumnDefinition());
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new(8) });
        bottom.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(settingsButton, 2);
        bottom.Children.Add(transfersButton);
        bottom.Children.Add(settingsButton);
        var side = new DockPanel();
        // DockPanel lays out children in the order added, so the button grid sits at the very
        // bottom, Add Connection sits above it, and the scrolling list, added last, fills the
        // rest.
        DockPanel.SetDock(bottom, Dock.Bottom);
        DockPanel.SetDock(add, Dock.Bottom);
        side.Children.Add(bottom);
        side.Children.Add(add);
        side.Children.Add(new ScrollViewer { Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new(6, 8, 6, 0) });

        split = new Grid();
        // Column 0 is a fixed 260-pixel sidebar, column 1 sizes to the 1-pixel divider, and column
        // 2 takes the remaining width for the detail pane.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new(260) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        split.ColumnDefinitions.Add(new ColumnDefinition());
        var dividerLine = UiHelpers.Divider();
        // A NaN height means automatic, so the divider stretches down the full height of the grid.
        dividerLine.Width = 1; dividerLine.Height = double.NaN;
        Grid.SetColumn(dividerLine, 1);
        Grid.SetColumn(detail, 2);
        split.Children.Add(side);
        split.Children.Add(dividerLine);
        split.Children.Add(detail);
        Content = split;

        // Fill runs once now and again each time App raises DrivesChanged.
        App.DrivesChanged += Fill;
        Fill();
        // Onboarding appears only when it was never finished and nothing is configured; split is
        // still built, so FinishOnboarding can return to it.
        if (!Settings.Shared.OnboardingComplete && App.Drives.Count == 0)
            Content = Welcome();
    }

    // Closing only hides the window; it can be shown again later.
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Rebuilds every row from App.Drives and restores the selection: a drive selected in the list
    /// wins over shown, and if that drive is gone the first drive is picked, or none when the list
    /// is empty.
    /// </summary>
    void Fill()
    {
        // keep is read before clearing, because clearing fires SelectionChanged and ShowDetail
        // then sets shown to null.
        var keep = shown;
        // For example, with drive B selected and drive A removed, keep is B and B is selected
        // again; if B itself was removed, the first remaining drive is chosen.
        if (list.SelectedItem is ListBoxItem selected && selected.Tag is Drive drive) keep = drive;
        // Clearing unloads the old rows, and their Unloaded handlers detach from each drive's
        // PropertyChanged.
        list.Items.Clear();
        foreach (var item in App.Drives) list.Items.Add(SideRow(item));
        Select(keep != null && App.Drives.Contains(keep) ? keep : App.Drives.FirstOrDefault());
        // With no drives the selection may already have been empty, so SelectionChanged would not
        // fire; calling ShowDetail here makes sure the empty pane is shown.
        if (App.Drives.Count == 0) ShowDetail();
    }

    /// <summary>
    /// Rows are matched by reference on their Tag, so only the same Drive instance selects a row;
    /// null or an unknown drive clears the selection, and the detail pane then shows the empty
    /// state.
    /// </summary>
    public void Select(Drive? drive)
    {
        list.SelectedItem = list.Items.Cast<ListBoxItem>()
            .FirstOrDefault(item => ReferenceEquals(item.Tag, drive));
    }

    /// <summary>
    /// Builds one sidebar row: preset icon, display name, and a status dot beside the service
    /// title, which falls back to the backend name when Catalog has no preset.
    /// </summary>
    ListBoxItem SideRow(Drive drive)
    {
        var preset = Catalog.Find(drive.Connection.PresetId);
        var icon = Icons.Make(preset, 26);
        icon.Margin = new Thickness(0, 0, 10, 0);
        var dot = UiHelpers.Dot(UiHelpers.DotColour(drive));
        var details = new StackPanel { Orientation = Orientation.Horizontal };
        details.Children.Add(dot);
        details.Children.Add(UiHelpers.Text(preset?.Title ?? drive.Connection.Backend, 11.5, false, true, false));
        var texts = new StackPanel { Children = { UiHelpers.Text(drive.Connection.DisplayName, 13, false, false, false), details } };
        var row = new DockPanel { Margin = new(2, 3, 2, 3), Children = { icon, texts } };
        // Drive events may arrive off the UI thread, so the dot is updated through the dispatcher.
        // The handler is attached only while the row is shown, so a rebuilt row lets go of the drive.
        PropertyChangedEventHandler changed = (_, _) => Dispatcher.Invoke(() => dot.Background = UiHelpers.DotColour(drive));
        var item = new ListBoxItem { Content = row, Tag = drive,
            ContextMenu = Menu(drive) };
        // Loaded also repaints the dot, since the drive may have changed while the row was not
        // shown.
        item.Loaded += (_, _) => { drive.PropertyChanged += changed; dot.Background = UiHelpers.DotColour(drive); };
        item.Unloaded += (_, _) => drive.PropertyChanged -= changed;
        // Gives the row the connection's name for screen readers instead of leaving them to read
        // its nested content.
        AutomationProperties.SetName(item, drive.Connection.DisplayName);
        return item;
    }

    /// <summary>
    /// The menu is built once with the row, so its labels follow the mount state at that moment;
    /// the Connect/Disconnect click reads Mounted when clicked and asks App for the opposite.
    /// </summary>
    ContextMenu Menu(Drive drive)
    {
        var menu = new ContextMenu();
        // Local helper that translates the label, wires the click and appends the item to this
        // menu.
        void AddItem(string title, Action click)
        {
            var item = new MenuItem { Header = Localizer.Translate(title) };
            item.Click += (_, _) => click();
            menu.Items.Add(item);
        }
        AddItem(drive.Connection.Mounted ? "Disconnect" : "Connect", () => App.SetMounted(drive, !drive.Connection.Mounted));
        if (drive.Connection.Mounted) AddItem("Open in File Explorer", drive.ShowInExplorer);
        else AddItem("Browse Files", () => App.ShowBrowser(drive));
        AddItem("Refresh", () => drive.Refresh());
        return menu;
    }

    // Settings and transfers replace the whole body, with a way back and no
    // dialog behind them.
    void Swap(string title, UIElement page)
    {
        // The back button shows only an icon glyph, so the same translated text serves as its
        // tooltip and its automation name.
        var back = new Button { Content = new TextBlock { Text = "\uE72B", FontFamily = UiHelpers.IconFont },
            Padding = new(8), Margin = new(0, 0, 12, 0), ToolTip = Localizer.Translate("Back to connections") };
        AutomationProperties.SetName(back, Localizer.Translate("Back to connections"));
        back.Click += (_, _) => ShowConnections();
        var caption = UiHelpers.Text(title, 18, true, false, false);
        caption.VerticalAlignment = VerticalAlignment.Center;
        var heading = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(16, 14, 16, 6), Children = { back, caption } };
        // A control can only sit under one parent, so the page leaves its old one first.
        (VisualTreeHelper.GetParent(page) as Panel)?.Children.Remove(page);
        (LogicalTreeHelper.GetParent(page) as Panel)?.Children.Remove(page);
        // The heading docks to the top, and the page, added last, fills the rest of the body.
        DockPanel.SetDock(heading, Dock.Top);
        Present(new DockPanel { Children = { heading, page } });
    }

    // Narrators do not notice swapped content on their own, so the automation
    // tree is refreshed once the new page has loaded.
    void Present(UIElement page)
    {
        // Content is set first; the peer is reset at Loaded priority so it is rebuilt after the
        // new page's elements exist.
        Content = page;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var peer = System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(this);
            peer?.ResetChildrenCache();
            peer?.InvalidatePeer();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The tab is chosen before the swap, so the page already shows it when it appears; callers
    /// pass values such as Settings.General or Settings.Features.
    /// </summary>
    public void ShowSettings(int tab)
    {
        settings.Open(tab);
        Swap("Settings", settings);
    }

    public void ShowTransfers() => Swap("Transfers", transfers);
    /// <summary>
    /// Puts the same split grid back, so the list and the detail pane keep their selection and
    /// content.
    /// </summary>
    public void ShowConnections() => Present(split);

    /// <summary>
    /// Ends onboarding first, so the connections layout is behind the modal dialog and onboarding
    /// does not come back; ShowDialog blocks until the dialog closes.
    /// </summary>
    public void Add()
    {
        FinishOnboarding();
        var dialog = new AddConnectionWindow { Owner = this };
        dialog.ShowDialog();
    }

    // Shows the connection list and records that onboarding is done.
    void FinishOnboarding()
    {
        // Runs on every call, including when onboarding was already finished, so it always returns
        // to the connections layout.
        Present(split);
        // Saving only on the first call avoids rewriting the settings file each time Add is used.
        if (Settings.Shared.OnboardingComplete) return;
        Settings.Shared.OnboardingComplete = true;
        Settings.Shared.Save();
    }

    /// <summary>
    /// Draws the onboarding progress as two pills; the current step is wider, 22 pixels against 8,
    /// and accent-coloured. Welcome passes 0 and FirstConnection passes 1.
    /// </summary>
    static StackPanel Steps(int current)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 28, 0, 0) };
        for (int i = 0; i < 2; i++)
        {
            var dot = new Border { Width = i == current ? 22 : 8, Height = 8,
                CornerRadius = new CornerRadius(4), Margin = new(4, 0, 4, 0) };
            // Resource references rather than fixed brushes, so the pills follow theme changes.
            dot.SetResourceReference(Border.BackgroundProperty, i == current
                ? SystemColors.AccentColorBrushKey : "CardStrokeColorDefaultBrush");
            row.Children.Add(dot);
        }
        return row;
    }

    /// <summary>
    /// One welcome point: a 44-pixel glyph column docked on the left, and a bold title with wrapped
    /// text filling the rest.
    /// </summary>
    static UIElement Feature(string glyph, string title, string text)
    {
        var icon = new TextBlock { Text = glyph, FontFamily = UiHelpers.IconFont, FontSize = 22,
            Width = 44 };
        icon.SetResourceReference(TextBlock.ForegroundProperty, SystemColors.AccentColorBrushKey);
        return new DockPanel { Margin = new(0, 0, 0, 14), Children =
        {
            icon,
            new StackPanel { Children = { UiHelpers.Text(title, 14, true, false, false),
                UiHelpers.Text(text, 13, false, true, true).Spaced(2) } }
        } };
    }

    /// <summary>
    /// First onboarding screen; Get Started moves to FirstConnection through Present without
    /// touching the saved onboarding flag.
    /// </summary>
    UIElement Welcome()
    {
        var mark = new Image { Width = 96, Height = 96,
            Source = BitmapFrame.Create(new Uri("pack://application:,,,/Torvorix.ico")) };
        var title = UiHelpers.Text("Welcome to Torvorix", 26, true, false, false);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var features = new StackPanel { Width = 440, Margin = new(0, 22, 0, 12) };
        features.Children.Add(Feature("\uE8B7", "Right in File Explorer",
            "Servers and cloud storage appear in File Explorer's sidebar, like any other drive."));
        features.Children.Add(Feature("\uE896", "Download on demand",
            "Files take no space until you open them, and upload when you save."));
        features.Children.Add(Feature("\uE8F1", "Everything in one place",
            "SFTP, S3, Dropbox, Google Drive, OneDrive, Backblaze, Wasabi and dozens more."));
        var next = UiHelpers.Action("Get Started", () => Present(FirstConnection()), true, false);
        next.Margin = new(0);
        next.HorizontalAlignment = HorizontalAlignment.Center;
        return new StackPanel { VerticalAlignment = VerticalAlignment.Center,
            Children = { mark, title.Spaced(16), features, next, Steps(0) } };
    }

    // The empty state doubles as the second screen of onboarding.
    UIElement FirstConnection()
    {
        var icon = new TextBlock { Text = "\uEDA2", FontFamily = UiHelpers.IconFont, FontSize = 60,
            HorizontalAlignment = HorizontalAlignment.Center };
        icon.SetResourceReference(TextBlock.ForegroundProperty, SystemColors.AccentColorBrushKey);
        var title = UiHelpers.Text("Add your first connection", 22, true, false, false);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var text = UiHelpers.Text("Pick a server or cloud service. You'll find it in File Explorer as soon as it's connected.",
            13, false, true, true);
        text.TextAlignment = TextAlignment.Center;
        text.MaxWidth = 420;
        // Both buttons end onboarding: Add calls FinishOnboarding and then opens the dialog, while
        // Skip for Now only returns to the connections layout.
        var first = UiHelpers.Action("Add Connection", Add, true, false);
        first.Margin = new(0);
        first.HorizontalAlignment = HorizontalAlignment.Center;
        var later = UiHelpers.Action("Skip for Now", FinishOnboarding, false, false);
        later.Margin = new(0, 10, 0, 0);
        later.HorizontalAlignment = HorizontalAlignment.Center;
        return new StackPanel { VerticalAlignment = VerticalAlignment.Center,
            Children = { icon, title.Spaced(16), text.Spaced(10), first.Spaced(20), later, Steps(1) } };
    }

    /// <summary>
    /// Runs on every selection change, including the null selection while Fill clears the list, and
    /// rebuilds the pane from scratch; the old pane unloads and detaches from its drive.
    /// </summary>
    void ShowDetail()
    {
        shown = (list.SelectedItem as ListBoxItem)?.Tag as Drive;
        detail.Content = shown == null ? Empty()
            : new ScrollViewer { Content = Detail(shown), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Placeholder for the detail pane when no drive is selected; its button runs Add, which also
    /// marks onboarding as done.
    /// </summary>
    UIElement Empty()
    {
        var title = UiHelpers.Text("Welcome to Torvorix", 18, true, false, false);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var text = UiHelpers.Text("Connect servers and cloud storage and use them in File Explorer like any other drive.\n" +
            "Files download when you open them and upload when you save.", 13, false, true, true);
        text.TextAlignment = TextAlignment.Center;
        var go = UiHelpers.Action("Add Your First Connection", Add, true, false);
        go.HorizontalAlignment = HorizontalAlignment.Center;
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(40) };
        panel.Children.Add(title);
        panel.Children.Add(text.Spaced(10));
        panel.Children.Add(go.Spaced(18));
        return panel;
    }

    /// <summary>
    /// Builds the detail pane for one drive from top to bottom: a header with a rename box and
    /// actions, a problem card, a licence notice when unlicensed, optional drive letter and public
    /// address cards, a details grid, and the refresh and remove row.
    /// </summary>
    UIElement Detail(Drive drive)
    {
        var preset = Catalog.Find(drive.Connection.PresetId);

        var column = new StackPanel { Margin = new(24) };

        var icon = Icons.Make(preset, 52);
        icon.Margin = new Thickness(0, 0, 14, 0);
        // The name edits in place; Enter and leaving the box both save it.
        var name = new TextBox { Text = drive.Connection.DisplayName, FontSize = 20,
            FontWeight = FontWeights.SemiBold, BorderThickness = new(0),
            Background = Brushes.Transparent, Padding = new(0) };
        AutomationProperties.SetName(name, "Name");
        void CommitRename()
        {
            // Blank names are ignored and an unchanged name is not sent; for example "  Work "
            // becomes "Work" and reaches App.Rename only if it differs from the current name.
            var trimmed = name.Text.Trim();
            if (trimmed != "" && trimmed != drive.Connection.DisplayName)
                App.Rename(drive, trimmed);
        }
        // Enter commits and then drops keyboard focus, so the box no longer looks like it is being
        // edited.
        name.KeyDown += (_, key) => { if (key.Key == System.Windows.Input.Key.Enter)
            { CommitRename(); System.Windows.Input.Keyboard.ClearFocus(); } };
        name.LostFocus += (_, _) => CommitRename();
        var dot = UiHelpers.Dot(UiHelpers.DotColour(drive));
        var state = UiHelpers.Text(drive.StateLabel, 13, false, true, false);
        var stateRow = new StackPanel { Orientation = Orientation.Horizontal, Children = { dot, state } };

        var head = new DockPanel { Margin = new(0, 0, 0, 22) };
        head.Children.Add(icon);
        // Header buttons dock right in the order added, so the first one sits at the far right.
        // IsDefault is cleared so that pressing Enter, as in the name box, cannot activate a
        // header button.
        void AddHeaderAction(string title, Action click, bool primary, string? tip = null)
        {
            var button = UiHelpers.Action(title, click, primary, false);
            button.VerticalAlignment = VerticalAlignment.Center;
            button.IsDefault = false;
            if (tip != null) button.ToolTip = Localizer.Translate(tip);
            DockPanel.SetDock(button, Dock.Right);
            head.Children.Add(button);
        }
        // Mounted drives show Open in File Explorer at the far right with Disconnect to its left;
        // unmounted ones show Connect with Browse Files to its left.
        if (drive.Connection.Mounted)
        {
            AddHeaderAction("Open in File Explorer", drive.ShowInExplorer, true);
            AddHeaderAction("Disconnect", () => App.SetMounted(drive, false), false,
                "Takes the folder out of File Explorer and stops checking the server. The connection and downloaded files are kept.");
        }
        else
        {
            AddHeaderAction("Connect", () => App.SetMounted(drive, true), true, "Puts the folder back in File Explorer.");
            AddHeaderAction("Browse Files", () => App.ShowBrowser(drive), false);
        }
        // Added after the icon and buttons, so this name and state block fills the space between
        // them.
        head.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center,
            Children = { name, stateRow.Spaced(4) } });
        column.Children.Add(head);

        // The drive's problem, if any, and its state line, kept current as the drive changes.
        var banner = UiHelpers.Text("", 13, false, false, true);
        var problem = UiHelpers.Card(banner);
        problem.Margin = new(0, 0, 0, 22);
        // Copies the drive's colour, state label and problem into the pane; the card collapses
        // only when Problem is null, so an empty string would still show an empty card.
        void UpdateStatus()
        {
            dot.Background = UiHelpers.DotColour(drive);
            state.Text = drive.StateLabel;
            banner.Text = drive.Problem ?? "";
            problem.Visibility = drive.Problem != null ? Visibility.Visible : Visibility.Collapsed;
        }
        // Attached only while the pane is shown, so a pane that was replaced lets go of the drive;
        // shown again, it catches up.
        PropertyChangedEventHandler changed = (_, _) => Dispatcher.Invoke(UpdateStatus);
        column.Loaded += (_, _) => { drive.PropertyChanged += changed; UpdateStatus(); };
        column.Unloaded += (_, _) => drive.PropertyChanged -= changed;
        // Also called directly, so the pane is already correct before it first loads.
        UpdateStatus();
        column.Children.Add(problem);

        // Without a licence the folder stays out of File Explorer's sidebar; says how to get it there.
        if (!Licence.Licensed)
        {
            // Opens settings on the Features tab, where the licence key is entered.
            var key = UiHelpers.Action("Enter Licence Key", () => App.ShowSettings(Settings.Features), true, false);
            key.Margin = new(0);
            key.IsDefault = false;
            var buy = UiHelpers.Action("Buy a Licence…", () => UiHelpers.Open(Licence.Site + "/#pricing"), false, false);
            column.Children.Add(UiHelpers.Group("",
                UiHelpers.Text("File Explorer's sidebar needs a licence", 14, true, false, false),
                UiHelpers.Text("You can open this connection in File Explorer from here. Enter a " +
                    "Torvorix licence to keep it in the sidebar.", 12, false, true, true).Spaced(4),
                new StackPanel { Orientation = Orientation.Horizontal, Children = { key, buy } }.Spaced(12)));
        }

        // The drive letter card appears only for mounted drives, and the public address card only
        // for connections that ShareActions.IsStorage accepts.
        if (drive.Connection.Mounted) column.Children.Add(DriveLetterCard(drive));
        if (ShareActions.IsStorage(drive.Connection)) column.Children.Add(PublicAddressCard(drive));

        // Placeholder text until LoadUsage replaces it.
        var used = UiHelpers.Text("…", 13, false, true, false);
        var details = new Grid();
        details.ColumnDefinitions.Add(new ColumnDefinition { Width = new(150) });
        details.ColumnDefinitions.Add(new ColumnDefinition());
        // Each call appends an auto-height row, with the label in the 150-pixel column 0 and the
        // value in column 1; the new row's index is the row count minus one, so rows stack in call
        // order.
        void AddDetailRow(string label, UIElement value)
        {
            details.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var row = details.RowDefinitions.Count - 1;
            var title = UiHelpers.Text(label, 13, false, false, false);
            title.Margin = new(0, 0, 0, 10);
            Grid.SetRow(title, row);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            details.Children.Add(title);
            details.Children.Add(value);
        }
        AddDetailRow("Service", UiHelpers.Text(preset?.Title ?? drive.Connection.Backend, 13, false, true, false));
        // An empty RootPath means the connection is not limited to one folder or bucket, which is
        // shown as "Everything".
        AddDetailRow("Folder or bucket", UiHelpers.Text(drive.Connection.RootPath == "" ? Localizer.Translate("Everything") : drive.Connection.RootPath, 13, false, true, false));
        AddDetailRow("Storage", used);
        AddDetailRow("Folder on this PC", UiHelpers.Text(drive.Root, 13, false, true, false));
        // The stored time is converted to local time and shown as day, short month, year and
        // 24-hour time.
        AddDetailRow("Added", UiHelpers.Text(drive.Connection.CreatedAt.ToLocalTime().ToString("d MMM yyyy, HH:mm"), 13, false, true, false));
        column.Children.Add(UiHelpers.Group("Details", details));
        // Not awaited: the pane is returned at once, and because the call starts on the UI thread,
        // the label is updated there when the engine answers.
        LoadUsage(drive.Connection, used);

        var refresh = UiHelpers.Action("Refresh from Server", () => drive.Refresh(), false, false);
        refresh.Margin = new(0);
        refresh.ToolTip = Localizer.Translate("Pick up files that were changed on another computer");
        // With LastChildFill off, Refresh stays on the left and Remove docks right instead of
        // stretching across the row.
        var bottom = new DockPanel { LastChildFill = false, Children = { refresh } };
        var remove = UiHelpers.Action("Remove Connection…", () => Remove(drive), false, false);
        DockPanel.SetDock(remove, Dock.Right);
        bottom.Children.Add(remove);
        column.Children.Add(bottom);
        column.Children.Add(UiHelpers.Text("Removing a connection takes it out of File Explorer and deletes its saved sign-in. Files on the server are not deleted.",
            12, false, true, true).Spaced(10));
        return column;
    }

    // Each bucket can be given a public address that Copy Public URL builds its
    // links from; an empty one falls back to the service's own address.
    UIElement PublicAddressCard(Drive drive)
    {
        var connection = drive.Connection;
        var fields = new StackPanel();
        // Connections with IsR2 set get instructions for finding a bucket's public address; the
        // others explain the fallback to the service's own address.
        var description = UiHelpers.Text(connection.IsR2
            ? "If a bucket is public, enter its address from Cloudflare (R2 › bucket › " +
                "Settings › Custom Domains or Public Development URL). Right-click a file in " +
                "File Explorer and choose Torvorix › Copy Public URL to get a link anyone can open."
            : "Right-click a file in File Explorer and choose Torvorix › Copy Public URL for " +
                "its web address. Leave a bucket empty to use the service's own address, or " +
                "enter your own domain or CDN if you serve the bucket through one. The link " +
                "opens for anyone only if the file is public.", 12, false, true, true);
        // Loading marker, removed as soon as the bucket list is known.
        var loading = UiHelpers.Text("…", 13, false, true, false);
        fields.Children.Add(loading);

        // Adds one bucket's name and address box, then a smaller right-aligned line below it that
        // shows the service's own address once a background lookup returns.
        void AddBucketRow(string bucket)
        {
            var name = UiHelpers.Text(bucket, 13, false, false, false);
            name.VerticalAlignment = VerticalAlignment.Center;
            var box = new TextBox { Text = connection.PublicUrls.GetValueOrDefault(bucket, ""), MinWidth = 260 };
            AutomationProperties.SetName(box, Localizer.Translate("Public address") + " " + bucket);
            // Saves only when the address changed. An emptied box removes the bucket's entry so
            // the service address is used again; for example, clearing a box that held a domain
            // deletes PublicUrls[bucket] and saves all connections.
            void SaveAddress()
            {
                var url = box.Text.Trim();
                if (url == connection.PublicUrls.GetValueOrDefault(bucket, "")) return;
                if (url == "") connection.PublicUrls.Remove(bucket);
                else connection.PublicUrls[bucket] = url;
                App.SaveConnections();
            }
            box.LostFocus += (_, _) => SaveAddress();
            box.KeyDown += (_, key) => { if (key.Key == System.Windows.Input.Key.Enter) SaveAddress(); };
            var field = new DockPanel { Margin = new(0, 0, 0, 2),
                Children = { box, name } };
            DockPanel.SetDock(box, Dock.Right);
            fields.Children.Add(field);
            var own = UiHelpers.Text("", 11.5, false, true, false);
            own.HorizontalAlignment = HorizontalAlignment.Right;
            own.Margin = new(0, 0, 0, 8);
            fields.Children.Add(own);
            // Runs on the thread pool without being awaited; a failed lookup leaves address null
            // and the hint empty, and the text is set through the label's own dispatcher.
            _ = Task.Run(async () =>
            {
                string? address = null;
                try { address = await ShareActions.ServiceAddress(bucket, connection); } catch { }
                await own.Dispatcher.InvokeAsync(() => own.Text = address != null
                    ? Localizer.Translate("Empty: {0}", address) : "");
            });
        }

        // Locked to one folder or bucket, so ask for that rather than list
        // buckets the user is not meant to touch.
        var root = connection.RootPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // async void started from the UI thread, so after the await it edits fields there
        // directly; any listing error is caught and its message kept in failure.
        async void LoadBuckets()
        {
            List<string> buckets;
            string? failure = null;
            // For example, a RootPath of "media/photos" splits into ["media", "photos"], and only
            // the bucket "media" is offered.
            if (root.Length > 0) buckets = new List<string> { root[0] };
            else
            {
                try
                {
                    // Lists only the top-level directories of the connection's remote, passing 45
                    // as the call's last argument; each entry's Name becomes one bucket.
                    var listed = await Engine.Call("operations/list",
                        new { fs = connection.Fs, remote = "", opt = new { dirsOnly = true, noMimeType = true } }, 45);
                    buckets = listed.GetProperty("list").EnumerateArray()
                        .Select(e => e.GetProperty("Name").GetString()!).ToList();
                }
                catch (Exception e) { buckets = new List<string>(); failure = e.Message; }
            }
            // The marker is removed in both branches, whether the buckets were listed, taken from
            // the root path, or failed to load.
            fields.Children.Remove(loading);
            // A failed listing says why, rather than that there are no buckets.
            if (buckets.Count == 0)
                fields.Children.Add(UiHelpers.Text(failure ?? "No buckets found.", 13, false, true, true));
            foreach (var bucket in buckets) AddBucketRow(bucket);
        }
        // Started without waiting, so the card is returned showing the loading marker and fills in
        // later.
        LoadBuckets();

        return UiHelpers.Group("Public address", fields, description.Spaced(4));
    }

    // The letter the drive is mounted at, chosen from letters nothing else is using.
    StackPanel DriveLetterCard(Drive drive)
    {
        // The drive's stored letter, or an empty string when it has none.
        var current = drive.Connection.DriveLetter;
        // The first character of each existing drive root, for example "C" from "C:\".
        var used = System.IO.DriveInfo.GetDrives().Select(d => d.Name.Substring(0, 1)).ToHashSet();
        // The drive's own letter stays available, or it would fall off the list the
        // moment it was chosen.
        var letters = Enumerable.Range('D', 'Z' - 'D' + 1).Select(c => ((char)c).ToString())
            .Where(l => l == current || !used.Contains(l)).ToList();
        // "None" takes index 0, so letters[i] matches combo item i. For example, with D and E
        // taken, letters is None, F, G and so on, and item 1 shows "F:".
        letters.Insert(0, "None");
        // Without a licence the box is disabled but still shows the current letter.
        var combo = new ComboBox { Width = 110, IsEnabled = Licence.Licensed,
            ItemsSource = letters.Select(l => l == "None" ? Localizer.Translate(l) : l + ":").ToList(),
            SelectedIndex = Math.Max(0, letters.IndexOf(current)) };
        AutomationProperties.SetName(combo, "Drive letter");
        // SelectedIndex is set in the initializer before this handler is attached, so building the
        // card does not call SetDriveLetter; index 0 sends an empty string.
        combo.SelectionChanged += (_, _)
            => App.SetDriveLetter(drive, combo.SelectedIndex == 0 ? "" : letters[combo.SelectedIndex]);
        var label = UiHelpers.Text("Drive letter", 13, true, false, false);
        label.VerticalAlignment = VerticalAlignment.Center;
        var row = new DockPanel { Children = { combo, label } };
        DockPanel.SetDock(combo, Dock.Right);
        var hint = UiHelpers.Text(Licence.Licensed
            ? "Also opens this folder as a drive under This PC, while Torvorix is running."
            : "Drive letters are part of a Torvorix licence.", 12, false, true, true);
        return UiHelpers.Group("", row, hint.Spaced(6));
    }

    /// <summary>
    /// Reads used and total bytes from the engine's about call. A missing "used" counts as not
    /// reported, and a missing or zero total shows only the used amount; for example, used and
    /// total both present give "{0} of {1}" through UiHelpers.Bytes.
    /// </summary>
    static async Task LoadUsage(Connection connection, TextBlock label)
    {
        try
        {
            var about = await Engine.Call("operations/about", new { fs = connection.Fs }, 45);
            var used = about.TryGetProperty("used", out var u) ? u.GetInt64() : -1;
            var total = about.TryGetProperty("total", out var t) ? t.GetInt64() : 0;
            label.Text = used < 0 ? Localizer.Translate("Not reported by this service")
                : total > 0 ? Localizer.Translate("{0} of {1}", UiHelpers.Bytes(used), UiHelpers.Bytes(total))
                : Localizer.Translate("{0} used", UiHelpers.Bytes(used));
        }
        catch (EngineException)
        {
            // Engine failures show the same text as a service that reports no usage.
            label.Text = Localizer.Translate("Not reported by this service");
        }
    }

    /// <summary>
    /// async void so the menu or button handler can await App.Remove; nothing happens unless the
    /// user confirms.
    /// </summary>
    async void Remove(Drive drive)
    {
        if (!UiHelpers.Confirm(this, Localizer.Translate("Remove “{0}”?", drive.Connection.DisplayName),
            "It will disappear from File Explorer. Files that haven't finished uploading will be lost; files on the server stay.", "Remove")) return;
        try { await App.Remove(drive); }
        catch (Exception exception)
        {
            // A failure is written through AppPaths.Write with the connection's Id and also shown
            // to the user in a box that has only an OK button.
            AppPaths.Write($"could not remove {drive.Connection.Id}: {exception.Message}");
            UiHelpers.Confirm(this, "That didn't work", exception.Message, "OK");
        }
    }
}
