/*
 * Builds the settings screen as a two-column Grid: a sidebar ListBox of tab titles and a
 * ContentControl that shows the page stored at the same index in a parallel list. Each section
 * builder returns a stack of grouped controls whose toggles and pickers write straight into the
 * shared Settings object and save at once. The Licence tab is an empty ContentControl until Open
 * or an activation call runs FillLicence, which rebuilds it from Licence.Current. Update checks,
 * repair and licence calls run asynchronously and report progress or errors in small note text
 * blocks beside their buttons.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ListBox = System.Windows.Controls.ListBox;
using Orientation = System.Windows.Controls.Orientation;

namespace Torvorix;

/// The Settings section: General, Licence, File Explorer, Transfers and
/// Advanced — each behind its own tab in a sidebar.
public sealed class SettingsPage : Grid
{
    /// <summary>
    /// Sidebar of tab titles; an item's index is also its page's index in pages.
    /// </summary>
    private readonly ListBox tabs = new()
    {
        BorderThickness = new(0), Background = Brushes.Transparent,
        Margin = new(8), Width = 170
    };
    /// <summary>
    /// Host in the second column whose content is replaced on each selection change.
    /// </summary>
    private readonly ContentControl page = new();
    /// <summary>
    /// Wrapped pages in the same order as tabs.Items; the selection handler indexes this list
    /// directly, so Tab must always add to both together.
    /// </summary>
    private readonly List<UIElement> pages = new();
    /// <summary>
    /// Placeholder for the Licence tab, kept as one element so FillLicence can swap its content
    /// without touching pages.
    /// </summary>
    private readonly ContentControl licence = new();

    private static App App => App.Current;
    private static Settings Saved => Settings.Shared;

    public SettingsPage()
    {
        AutomationProperties.SetName(tabs, Localizer.Translate("Settings sections"));
        // The call order fixes the indexes Open accepts: 0 General, 1 Licence, 2 File Explorer, 3
        // Transfers, 4 Advanced.
        Tab("General", General());
        Tab("Licence", licence);
        Tab("File Explorer", Explorer());
        Tab("Transfers", TransfersTab());
        Tab("Advanced", Advanced());
        // Math.Max turns a cleared selection (-1) into index 0, so the General page shows instead
        // of an out-of-range lookup.
        tabs.SelectionChanged += (_, _) =>
            page.Content = pages[Math.Max(0, tabs.SelectedIndex)];
        // Auto width sizes the column to the sidebar; the second, star-sized column gives the page
        // the remaining space.
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        ColumnDefinitions.Add(new());
        Grid.SetColumn(page, 1);
        Children.Add(tabs);
        Children.Add(page);
    }

    /// Selects a tab by index after refreshing the licence panel.
    public void Open(int tab)
    {
        // The licence panel is rebuilt before selection so the Licence tab reflects the current
        // licence even when it is already selected and SelectionChanged does not fire.
        FillLicence();
        tabs.SelectedIndex = tab;
    }

    private void Tab(string title, UIElement content)
    {
        // The translated title is used both as the visible text and as the automation name read by
        // screen readers.
        var item = new ListBoxItem { Content = Localizer.Translate(title) };
        AutomationProperties.SetName(item, Localizer.Translate(title));
        tabs.Items.Add(item);
        // Each page is padded and wrapped in a ScrollViewer so long sections scroll vertically
        // inside the page area.
        pages.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { Padding = new(12, 16, 16, 12),
                                   Child = content }
        });
    }

    private static CheckBox Toggle(string title, bool on,
                                   Action<bool> changed)
    {
        // IsChecked is set before the handlers are attached, so building the box does not call
        // changed; later assignments to IsChecked do fire it.
        var box = new CheckBox { Content = UiHelpers.Text(title, 13, true, false, false),
                                 IsChecked = on };
        AutomationProperties.SetName(box, Localizer.Translate(title));
        // Checked and Unchecked fire only on a real change, so changed receives each new state
        // once.
        box.Checked += (_, _) => changed(true);
        box.Unchecked += (_, _) => changed(false);
        return box;
    }

    private static TextBlock Note(string text) =>
        UiHelpers.Spaced(UiHelpers.Text(text, 12, false, true, true), 6);

    private static UIElement Picker<T>(string title, (string Label, T Value)[] options,
                                       T current, Action<T> changed,
                                       bool enabled = true)
    {
        var combo = new ComboBox { IsEnabled = enabled, MinWidth = 180 };
        AutomationProperties.SetName(combo, Localizer.Translate(title));
        foreach (var option in options) combo.Items.Add(Localizer.Translate(option.Label));
        combo.SelectedIndex = Math.Max(
            0, Array.FindIndex(options, o =>
                EqualityComparer<T>.Default.Equals(o.Value, current)));
        // Attached after the initial selection so constructing the picker never writes a value
        // back.
        combo.SelectionChanged += (_, _) =>
            changed(options[combo.SelectedIndex].Value);
        var row = new DockPanel();
        // The combo is docked right and added first, so the label added after it fills the
        // remaining width on the left.
        DockPanel.SetDock(combo, Dock.Right);
        row.Children.Add(combo);
        var label = UiHelpers.Text(title, 13, false, false, false);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        return row;
    }

    private UIElement General()
    {
        var status = Note("");
        var check = UiHelpers.Action("Check for Updates…",
            () => CheckNow(status), false, false);
        check.Margin = new(0);
        check.HorizontalAlignment = HorizontalAlignment.Left;
        // Starts unchecked; ShowOpenAtSignIn fills in the real state once the asynchronous query
        // returns.
        var atSignIn = Toggle("Open Torvorix when I sign in", false,
            on => Settings.SetOpenAtSignIn(on));
        // The task is discarded so construction does not wait; setting IsChecked afterwards fires
        // the toggle handler with the loaded value.
        _ = ShowOpenAtSignIn(atSignIn);
        // Displayed language differs until restart, which is said here.
        var restart = new StackPanel { Visibility = Visibility.Collapsed };
        restart.Children.Add(Note(
            "Restart Torvorix to use this language."));
        restart.Children.Add(UiHelpers.Spaced(
            UiHelpers.Action("Restart Now", App.Restart, false, false), 8));
        // Captured once when the page is built, so the restart notice appears whenever the chosen
        // language differs from it and hides again if the user picks it back.
        var starting = Saved.Language;
        var language = Picker("Language", Languages, starting, value =>
        {
            Saved.Language = value;
            Saved.Save();
            restart.Visibility = value == starting
                ? Visibility.Collapsed : Visibility.Visible;
        });
        var panel = new StackPanel();
        panel.Children.Add(UiHelpers.Group("", language, restart));
        panel.Children.Add(UiHelpers.Group("", atSignIn, Note(
            "Torvorix runs quietly in the notification area. Your folders " +
            "stay in File Explorer even when it isn't running, but opening " +
            "files needs it.")));
        // Update controls appear only when App.IsPackaged is false.
        if (!App.IsPackaged)
            panel.Children.Add(UiHelpers.Group("",
                Toggle("Check for updates automatically",
                    Saved.CheckForUpdates, on =>
                    {
                        Saved.CheckForUpdates = on;
                        Saved.Save();
                    }),
                UiHelpers.Spaced(check, 14), status));
        return panel;
    }

    private static async Task ShowOpenAtSignIn(CheckBox box) =>
        box.IsChecked = await Settings.OpenAtSignInAsync();

    /// <summary>
    /// Status moves from "Checking…" to either the up-to-date message or "Downloading…", after
    /// which InstallUpdate's progress callback overwrites it.
    /// </summary>
    private static async Task CheckNow(TextBlock status)
    {
        status.Text = Localizer.Translate("Checking…");
        try
        {
            var release = await Updates.Check();
            status.Text = release is null
                ? Localizer.Translate("Torvorix {0} is the latest version.",
                    App.Version)
                : Localizer.Translate("Downloading Torvorix {0}…", release.Version);
            if (release is not null)
                await App.InstallUpdate(release,
                    text => status.Text = text);
        }
        catch (Exception ex) when (ex is HttpRequestException
            or TaskCanceledException or System.Text.Json.JsonException
            or FormatException or KeyNotFoundException
            or InvalidDataException)
        {
            // The log records both the outer message and the innermost exception's type and
            // message.
            AppPaths.Write($"update check: {ex.Message} ({ex.GetBaseException().GetType().Name}: {ex.GetBaseException().Message})");
            // An InvalidDataException message is shown as is; every other caught failure gets the
            // generic retry text.
            status.Text = ex is InvalidDataException ? ex.Message
                : Localizer.Translate(
                "Couldn't check for updates. Try again later.");
        }
    }

    private UIElement Explorer()
    {
        var done = Note("");
        var repair = UiHelpers.Action("Repair",
            () => Repair(done), false, false);
        // The Repair button is docked right and added before the heading so the heading fills the
        // rest of the row.
        DockPanel.SetDock(repair, Dock.Right);
        var repairRow = new DockPanel();
        repairRow.Children.Add(repair);
        var heading = new StackPanel();
        heading.Children.Add(UiHelpers.Text("Repair File Explorer Integration", 13, true, false, false));
        heading.Children.Add(Note(
            "Re-registers every folder with File Explorer. Try this if a " +
            "folder is missing or stuck. Downloaded files are kept."));
        repairRow.Children.Add(heading);
        var panel = new StackPanel();
        panel.Children.Add(UiHelpers.Group("",
            Picker("Check servers for changes", Intervals, Saved.RefreshMinutes, value =>
            {
                Saved.RefreshMinutes = value;
                Saved.Save();
            }), Note(
                "Files changed on another computer show up after a check, or " +
                "when you click Refresh from Server.")));
        panel.Children.Add(UiHelpers.Group("",
            Toggle("Show Amazon S3 changes straight away",
                Saved.InstantS3Changes, on =>
            {
                Saved.InstantS3Changes = on;
                Saved.Save();
            }), Note(
            "Torvorix adds an EventBridge rule and an SQS queue to your AWS " +
            "account for each Amazon S3 drive, so changes made elsewhere " +
            "appear within seconds. This needs permission to change bucket " +
            "notifications, EventBridge and SQS. Without it, and on other S3 " +
            "services, Torvorix lists whole buckets regularly instead.")));
        panel.Children.Add(UiHelpers.Group("",
            Toggle("Find files with Windows Search",
                Saved.SearchWholeDrives, on =>
            {
                Saved.SearchWholeDrives = on;
                Saved.Save();
            }), Note(
            "Torvorix fills in your folders in the background, a few at a " +
            "time, so Windows Search finds files in folders you haven't " +
            "opened. It stops at 50,000 items per drive and checks again " +
            "every 6 hours.")));
        panel.Children.Add(UiHelpers.Group("", repairRow, done));
        return panel;
    }

    private static async Task Repair(TextBlock done)
    {
        // Any exception from App.Repair is caught, logged and its message shown in place of
        // "Done.".
        done.Text = Localizer.Translate("Repairing…");
        try
        {
            await App.Repair();
            done.Text = Localizer.Translate("Done.");
        }
        catch (Exception ex)
        {
            AppPaths.Write("repair: " + ex.Message);
            done.Text = ex.Message;
        }
    }

    private UIElement TransfersTab()
    {
        // Read once when the page is built; the pickers are disabled and the note switches to the
        // licence text when this is false.
        var paid = Licence.Licensed;
        var panel = new StackPanel();
        panel.Children.Add(UiHelpers.Group("",
            Picker("Upload speed", Limits, Saved.UploadLimitKiB, value =>
                { Saved.UploadLimitKiB = value; SaveAndApplyLimits(); }, paid),
            UiHelpers.Spaced((FrameworkElement)Picker("Download speed",
                Limits, Saved.DownloadLimitKiB, value =>
                    { Saved.DownloadLimitKiB = value; SaveAndApplyLimits(); }, paid), 12),
            Note(paid ?
                "Limit how much of your connection Torvorix uses, e.g. on a " +
                "slow office line."
                : "Bandwidth limits are part of a Torvorix licence.")));
        return panel;
    }

    /// <summary>
    /// Values are in KiB per second, matching the *LimitKiB settings, with 0 labelled Unlimited;
    /// labels use 1 MB = 1024 KiB, so "5 MB/s" is 5 × 1024 = 5120.
    /// </summary>
    private static readonly (string, int)[] Limits =
    {
        ("Unlimited", 0), ("256 KB/s", 256), ("512 KB/s", 512),
        ("1 MB/s", 1024), ("2 MB/s", 2048), ("5 MB/s", 5120),
        ("10 MB/s", 10240), ("25 MB/s", 25600), ("50 MB/s", 51200),
    };

    /// <summary>
    /// Pairs of a label and the language code stored in Saved.Language; Picker translates the
    /// labels for display.
    /// </summary>
    private static readonly (string, string)[] Languages =
    {
        ("System Default", ""),
        ("简体中文 — Chinese, Simplified", "zh"),
        ("Nederlands — Dutch", "nl"),
        ("English", "en"),
        ("Français — French", "fr"),
        ("Deutsch — German", "de"),
        ("Italiano — Italian", "it"),
        ("日本語 — Japanese", "ja"),
        ("한국어 — Korean", "ko"),
        ("Polski — Polish", "pl"),
        ("Português (Brasil) — Portuguese (Brazil)", "pt"),
        ("Español — Spanish", "es"),
    };

    private static readonly (string, int)[] Intervals =
    {
        ("Only when I ask", 0), ("Every 5 minutes", 5),
        ("Every 15 minutes", 15), ("Every hour", 60),
    };

    private UIElement Advanced()
    {
        var logs = UiHelpers.Action("Show Logs in File Explorer",
            () => System.Diagnostics.Process.Start(
                "explorer.exe", $"\"{AppPaths.Data}\""),
            false, false);
        logs.Margin = new Thickness(0);
        logs.HorizontalAlignment = HorizontalAlignment.Left;
        var vendorLinks = new StackPanel { Orientation =
            Orientation.Horizontal };
        // Each path is appended to Licence.Site to form the address opened by its button.
        foreach (var link in new (string Title, string Path)[]
        {
            ("Privacy Policy", "/privacy"), ("Terms", "/terms"),
            ("Help", "/help"),
        })
        {
            var open = UiHelpers.Action(link.Title,
                () => UiHelpers.Open(Licence.Site + link.Path), false, false);
            open.Margin = new Thickness(0, 0, 8, 0);
            vendorLinks.Children.Add(open);
        }

        var panel = new StackPanel();
        panel.Children.Add(UiHelpers.Group("",
            Toggle("Detailed logging", Saved.DetailedLogging, on =>
            {
                Saved.DetailedLogging = on;
                Saved.Save();
            }), Note(
            "Records every request to help diagnose problems. Takes effect " +
            "the next time Torvorix starts."), UiHelpers.Spaced(logs, 14)));
        panel.Children.Add(UiHelpers.Group("",
            UiHelpers.Text(Localizer.Translate("Version {0}", App.Version), 13, false, true, false),
            UiHelpers.Spaced(vendorLinks, 12)));
        return panel;
    }

    private void FillLicence()
    {
        // A fresh panel is built on every call and replaces licence.Content, so the entry form and
        // the licensed view never coexist.
        var panel = new StackPanel();
        var saved = Licence.Current;
        if (saved is null)
        {
            // Prompted returns the container shown in the layout and the text box; the Activate
            // lambda reads box.Text when clicked, not when built.
            var (entry, box) = UiHelpers.Prompted("MB-XXXXX-XXXXX-XXXXX-XXXXX",
                "Licence key");
            var result = Note("");
            var activate = UiHelpers.Action("Activate",
                () => Activate(box.Text, result), true, false);
            var buy = UiHelpers.Action("Buy a Licence…",
                () => UiHelpers.Open(Licence.Site + "/#pricing"), false, false);
            buy.Margin = new(0);
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            actions.Children.Add(buy);
            actions.Children.Add(activate);
            panel.Children.Add(UiHelpers.Group("", UiHelpers.Text("Enter your licence key", 14, true, false, false),
                Note("A licence keeps your connections in File " +
                "Explorer's sidebar, gives them drive letters and unlocks " +
                "bandwidth limits."), UiHelpers.Spaced(entry, 14),
                UiHelpers.Spaced(actions, 14), result));
        }
        else
        {
            // Deactivate is asynchronous; the lambda starts it and does not wait for it.
            var deactivate = UiHelpers.Action("Deactivate",
                () => Deactivate(), false, false);
            // Docked right and added before moveText so the explanation fills the space to its
            // left.
            DockPanel.SetDock(deactivate, Dock.Right);
            panel.Children.Add(UiHelpers.Group("",
                UiHelpers.Text("Torvorix is licensed", 14, true, false, false),
                UiHelpers.Spaced(UiHelpers.Text(Localizer.Translate("Registered to {0}", saved.Email), 13, false, true, false), 4)));
            var moveRow = new DockPanel();
            moveRow.Children.Add(deactivate);
            var moveText = new StackPanel();
            moveText.Children.Add(UiHelpers.Text("Move to another PC", 13, true, false, false));
            moveText.Children.Add(Note(
                "Deactivating frees this PC's seat. Your folders " +
                "leave File Explorer's sidebar until a licence is entered."));
            moveRow.Children.Add(moveText);
            panel.Children.Add(UiHelpers.Group("", moveRow));
        }
        licence.Content = panel;
    }

    private async Task Activate(string key, TextBlock result)
    {
        result.Text = Localizer.Translate("Activating…");
        try
        {
            // On success FillLicence swaps in the licensed view, which also discards this result
            // block.
            await Licence.Activate(key);
            FillLicence();
        }
        catch (LicenceError error)
        {
            // With no activations only the message is shown; otherwise the activations are listed,
            // for example two give "message\nIn use on: Work (Windows), Laptop (macOS)".
            result.Text = error.Activations.Count == 0
                ? error.Message
                : Localizer.Translate("{0}\nIn use on: {1}", error.Message,
                    string.Join(", ", error.Activations.Select(a =>
                        $"{a.Name} ({a.Platform})")));
        }
    }

    private async Task Deactivate()
    {
        // A LicenceError shows a dialog; any other exception propagates and skips the rebuild
        // below.
        try { await Licence.Deactivate(); }
        catch (LicenceError error)
            { UiHelpers.Confirm(Window.GetWindow(this), "That didn't work",
                error.Message, "OK"); }
        // Rebuilds after both success and a LicenceError, so the panel follows whatever
        // Licence.Current now holds.
        FillLicence();
    }

    /// Saves a transfer limit change and applies it immediately.
    internal static void SaveAndApplyLimits()
    {
        // Saves before applying, so the stored and active limits agree once this returns.
        Saved.Save();
        Engine.ApplyLimits();
    }
}
