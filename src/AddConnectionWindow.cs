/*
 * Runs the whole add-a-connection flow inside one window by swapping what its header, body and
 * footer show. The picker lists catalogue presets by category or search; choosing one builds
 * either a single form beside a guide panel or a series of stepped pages, and every option control
 * registers a value getter in `values` that validation, the guide ticks and submission all read.
 * Submitting creates an engine remote under `remoteId`, then `Handle` and `Reply` call each other
 * to answer the engine's follow-up questions until none remain. `Verify` then lists the remote,
 * and `Save` opens it as a drive. `remoteCreated`, `finished` and `signingIn` record how far an
 * attempt got, so that `Abandon` on close or back knows whether to restart the engine and delete
 * the half-made remote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using Orientation = System.Windows.Controls.Orientation;

namespace Torvorix;

/// <summary>Guides someone from choosing a service to a saved connection, in one window.</summary>
public sealed class AddConnectionWindow : Window
{
    /// <summary>
    /// Shortcut to the running application, used for its drive list, import screens and opening the
    /// saved connection.
    /// </summary>
    private static App App => App.Current;

    /// <summary>
    /// Five rows: header, divider, body, divider, footer. Each screen replaces only the contents of
    /// the three content controls below.
    /// </summary>
    private readonly Grid root = new();
    private readonly ContentControl header = new();
    private readonly ContentControl body = new();
    private readonly ContentControl footer = new();

    /// <summary>
    /// The picker category shown when the search box is empty. It is a field, so going back from a
    /// setup returns to the same category.
    /// </summary>
    private string section = "Popular";
    /// <summary>
    /// Option name mapped to a function that reads the current value of its control. Filled by
    /// `OptionField` and `Built`, cleared for each new service, and read by `Validate`,
    /// `FieldText`, `Submit` and `Verify`.
    /// </summary>
    private readonly Dictionary<string, Func<string>> values = new();
    /// <summary>
    /// Option name mapped to the first control registered for it. Clicking a guide row uses it to
    /// move focus to that field.
    /// </summary>
    private readonly Dictionary<string, Control> controls = new();
    /// <summary>
    /// The guide's steps grouped into pages, and one prebuilt view per page. Switching pages never
    /// rebuilds controls, so typed values stay put.
    /// </summary>
    private List<List<GuideStep>> pages = [];
    private List<UIElement> pageViews = [];
    /// <summary>
    /// Assigned in `ShowSetup` before any setup screen can use it.
    /// </summary>
    private Button back = null!;
    private TextBox name = null!, rootPath = null!;
    /// <summary>
    /// Set by `ShowSetup`. Everything past the picker reads it.
    /// </summary>
    private Preset preset = null!;
    /// <summary>
    /// Engine remote name for this attempt. A new identifier is made each time a service is chosen.
    /// </summary>
    private string remoteId = "";
    /// <summary>
    /// Wrappers around the name and folder text boxes. The same wrapper is placed in whichever
    /// layout or page shows that field.
    /// </summary>
    private FrameworkElement nameView = null!, rootView = null!;
    /// <summary>
    /// The setup body that `ShowForm` puts back: a grid for the plain layout, or a content control
    /// holding the current page.
    /// </summary>
    private UIElement form = null!;
    private int page;
    /// <summary>
    /// Created in `ShowForm`. `connect` is null until the first form is shown, and `Validate` does
    /// nothing until then.
    /// </summary>
    private TextBlock missing = null!;
    private Button connect = null!;
    /// <summary>
    /// Rows of the side guide panel only. Stepped pages add none, so `RefreshSteps` has nothing to
    /// update there.
    /// </summary>
    private readonly List<(GuideStep Step, Border Row, Border Badge, TextBlock Number, TextBlock Mark)> guideRows = [];
    /// <summary>
    /// Name of the option whose control has keyboard focus, or "" when none does.
    /// </summary>
    private string focused = "";
    /// <summary>
    /// True from a successful `config/create` until the remote is saved or deleted. It decides
    /// whether "Save Anyway" is offered and whether cleanup deletes the remote.
    /// </summary>
    private bool remoteCreated;
    /// <summary>
    /// Set once the connection is saved, so closing the window afterwards leaves the remote in
    /// place.
    /// </summary>
    private bool finished;
    /// <summary>
    /// True while a browser sign-in is awaited. It changes the failure text, stops `Reply` from
    /// replacing the sign-in screen, and makes `Abandon` restart the engine.
    /// </summary>
    private bool signingIn;
    /// <summary>Every drive already asked for.</summary>
    private readonly HashSet<string> triedDrives = [];
    /// <summary>
    /// Cancels the current attempt. A new `Submit` and `Abandon` both cancel the previous source.
    /// </summary>
    private CancellationTokenSource? work;

    /// <summary>
    /// Glyphs drawn in `UiHelpers.IconFont` for the status screens. `Tick` also marks finished
    /// guide steps.
    /// </summary>
    private const string Tick = "\xE73E", Warning = "\xE7BA", Person = "\xE77B";

    /// <summary>Opens a window in choosing-a-service mode. It becomes the new-connection window from then on.</summary>
    public AddConnectionWindow()
    {
        // Size and position apply to the picker. `ShowSetup` widens the window later.
        Title = Localizer.Translate("Add Connection");
        Height = 660;
        MinHeight = 480;
        Width = PickerWidth;
        MinWidth = PickerWidth;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The third row takes the remaining height, so only the body scrolls or stretches while
        // the header and footer size to their content.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        void Place(UIElement element, int row)
        {
            Grid.SetRow(element, row);
            root.Children.Add(element);
        }

        Place(header, 0);
        Place(UiHelpers.Divider(), 1);
        Place(body, 2);
        Place(UiHelpers.Divider(), 3);
        Place(footer, 4);

        Content = root;
        // Every way of closing, including each Cancel button that calls `Close`, goes through
        // `Abandon`, so a half-made remote is always handled.
        Closing += (_, _) => Abandon();
        ShowPicker();
    }

    // 860 wide holds the two-up tiles, the category column, and the search box.
    private const double PickerWidth = 860;
    /// <summary>
    /// Wider than the picker to make room for the form plus the fixed 300-pixel guide column.
    /// </summary>
    private const double SetupWidth = 940;

    private void ShowPicker()
    {
        // `MinWidth` is assigned first and `Width` takes the same value, so coming back from the
        // wider setup screen can shrink the window.
        Width = MinWidth = PickerWidth;

        // The search box docks right at its own width, with the title filling the rest of the row.
        var title = UiHelpers.Text("Add a Connection", 20, true);
        title.VerticalAlignment = VerticalAlignment.Center;
        // Returns the decorated wrapper for layout and the inner text box whose text drives
        // filtering.
        var (search, box) = UiHelpers.Prompted("Search services, e.g. SFTP, Wasabi, Dropbox", "Search services");
        search.Width = 340;
        var heading = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(search, Dock.Right);
        heading.Children.Add(search);
        heading.Children.Add(title);
        header.Content = heading;

        var all = Catalog.Shared.Presets;
        var sections = new List<string> { "Popular" };
        // "Popular" always comes first, and a catalogue category is listed only if at least one
        // preset belongs to it.
        sections.AddRange(Catalog.Shared.Categories.Where(c => PresetsInSection(c).Count > 0));

        var menu = new StackPanel();
        var results = new StackPanel { Margin = new Thickness(20) };

        var list = new ScrollViewer { Content = results, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // "Popular" keeps the catalogue's popular order, and any listed id with no matching preset
        // is dropped by `OfType`. Every other name filters presets by their category.
        List<Preset> PresetsInSection(string name) => name == "Popular"
            ? Catalog.Shared.Popular.Select(id => all.FirstOrDefault(p => p.Id == id)).OfType<Preset>().ToList()
            : all.Where(p => p.Category == name).ToList();

        // Rebuilds the category menu and the result tiles from scratch. It runs on every keystroke
        // in the search box and on every category click.
        void Refresh()
        {
            var query = box.Text.Trim();

            menu.Children.Clear();
            foreach (var item in sections)
            {
                // A category is highlighted only when no search is typed, because a search runs
                // across all categories.
                var selected = query == "" && item == section;
                var row = new DockPanel { LastChildFill = true };
                var count = UiHelpers.Text(PresetsInSection(item).Count.ToString(), 13, false, !selected);
                DockPanel.SetDock(count, Dock.Right);
                row.Children.Add(count);
                row.Children.Add(UiHelpers.Text(item, 13, selected));

                var button = new Button
                {
                    Content = row,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 0, 2),
                };
                if (selected) button.SetResourceReference(StyleProperty, "AccentButtonStyle");
                else { button.Background = Brushes.Transparent; button.BorderThickness = new Thickness(0); }
                AutomationProperties.SetName(button, Localizer.Translate(item));
                // Clearing the box raises `TextChanged` only if it held text, so the explicit
                // `Refresh` covers a click made while the box was already empty.
                button.Click += (_, _) =>
                {
                    section = item;
                    box.Text = "";
                    Refresh();
                };
                menu.Children.Add(button);
            }

            results.Children.Clear();
            // A search ignores the chosen category and matches title, subtitle or backend name
            // case-insensitively. For example, typing a backend's name finds presets whose title
            // never mentions it.
            var shown = query == "" ? PresetsInSection(section) :
                all.Where(p => p.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                            || p.Subtitle.Contains(query, StringComparison.OrdinalIgnoreCase)
                            || p.Backend.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
            results.Children.Add(UiHelpers.Text(query == "" ? section : "Results", 17, true));
            if (query == "" && section == "Popular")
                results.Children.Add(UiHelpers.Spaced(UiHelpers.Text("What most people connect first. Pick a category on the left for the rest.",
                    13, false, true, true), 4));
            // The negative side margins cancel the tiles' own 4-pixel margins, so the tile edges
            // line up with the heading above.
            var tiles = new UniformGrid { Columns = 2, Margin = new Thickness(-4, 12, -4, 0) };
            foreach (var preset in shown) tiles.Children.Add(Tile(preset));
            results.Children.Add(tiles);

            // The empty grid is still added, and the message sits below it.
            if (shown.Count == 0)
            {
                var none = UiHelpers.Text(Localizer.Translate("No services match “{0}”.", query), 13, false, true);
                none.HorizontalAlignment = HorizontalAlignment.Center;
                none.Margin = new Thickness(0, 40, 0, 0);
                results.Children.Add(none);
            }
        }

        box.TextChanged += (_, _) => Refresh();
        Refresh();

        // The catch-all for S3-compatible services, docked under the categories.
        var side = new DockPanel { Margin = new Thickness(12), LastChildFill = true };
        // This tile appears only when the catalogue has that preset id. Clicking it skips the list
        // and goes straight to its setup.
        var other = all.FirstOrDefault(p => p.Id == "s3-Other");
        if (other != null)
        {
            var tile = new Button
            {
                Content = Rich("Can't find yours? Any service that works with S3 can use " +
                               "**Other S3-Compatible Storage**.", 12, true),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10), Margin = new Thickness(0, 10, 0, 0),
            };
            tile.Click += (_, _) => ShowSetup(other);
            // Added before the menu, so the last child added, the menu, fills the space above it.
            DockPanel.SetDock(tile, Dock.Bottom);
            side.Children.Add(tile);
        }
        side.Children.Add(menu);

        var menuCard = new Border { Width = 210, Child = side };
        menuCard.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        var rule = UiHelpers.Divider();
        // A width of 1 with automatic height turns the divider into a vertical rule between the
        // menu and the results.
        rule.Width = 1;
        rule.Height = double.NaN;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(rule, 1);
        Grid.SetColumn(list, 2);
        grid.Children.Add(menuCard);
        grid.Children.Add(rule);
        grid.Children.Add(list);
        body.Content = grid;

        // Connections saved in other apps can be imported instead.
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        // The "Import from" label appears only when at least one import source is available.
        if (ImportSources.Available.Count > 0)
        {
            var label = UiHelpers.Text("Import from", 13, false, true);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(6, 0, 10, 0);
            buttons.Children.Add(label);
        }
        foreach (var source in ImportSources.Available)
        {
            // This window closes before the import screen opens, so its `Closing` cleanup runs
            // first.
            var button = UiHelpers.Action(source.Name, () => { Close(); App.ShowImport(source); });
            button.Margin = new Thickness(0, 0, 8, 0);
            AutomationProperties.SetName(button, Localizer.Translate("Import from {0}", source.Name));
            buttons.Children.Add(button);
        }
        footer.Content = UiHelpers.Row(buttons, UiHelpers.Action("Cancel", Close, false, true));

        // Puts the cursor in the search box as soon as the window is shown.
        Loaded += (_, _) => box.Focus();
    }

    /// <summary>Reads a little text into a styled block: everything between <c>**</c> is bold. Rich
    /// text in an option's help comes from the provider's own notes, so this is data, never markup.</summary>
    private static TextBlock Rich(string text, double size = 13, bool secondary = false)
    {
        var block = UiHelpers.Text("", size, false, secondary, true);
        // Splitting on the markers puts the bold parts at the odd positions. "Use **Other** here"
        // splits into ["Use ", "Other", " here"], and index 1 is set semibold. Translation happens
        // before the split, so the markers must survive translation.
        foreach (var (part, i) in Regex.Split(Localizer.Translate(text), @"\*\*").Select((p, i) => (p, i)))
            block.Inlines.Add(new Run(part) { FontWeight = i % 2 == 1 ? FontWeights.SemiBold : FontWeights.Normal });
        return block;
    }

    /// <summary>
    /// A tile with the preset's icon in an auto-width column and its title and subtitle filling the
    /// rest. Clicking it opens that preset's setup.
    /// </summary>
    private Button Tile(Preset preset)
    {
        var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(UiHelpers.Text(preset.Title, 13, true));
        copy.Children.Add(UiHelpers.Text(preset.Subtitle, 11.5, false, true));

        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition());
        var icon = Icons.Make(preset, 32);
        icon.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(copy, 1);
        inner.Children.Add(icon);
        inner.Children.Add(copy);

        var tile = new Button
        {
            Content = inner,
            Padding = new Thickness(8),
            Margin = new Thickness(4),
            ToolTip = Localizer.Translate(preset.Subtitle),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetName(tile, preset.Title);
        tile.Click += (_, _) => ShowSetup(preset);
        return tile;
    }

    /// <summary>
    /// Resets everything tied to the previous service before building the new setup. The fresh
    /// `remoteId` keeps this attempt separate from any cleanup still running for an earlier one.
    /// </summary>
    private void ShowSetup(Preset chosen)
    {
        preset = chosen;
        remoteId = Connection.NewIdentifier();
        values.Clear();
        controls.Clear();
        guideRows.Clear();
        focused = "";
        page = 0;
        pageViews = [];

        Width = MinWidth = SetupWidth;

        // A new back button is made for each setup. It abandons this attempt before returning to
        // the picker.
        back = new Button
        {
            Content = new TextBlock { Text = "\uE72B", FontFamily = UiHelpers.IconFont },
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 12, 0),
            ToolTip = Localizer.Translate("Choose a different service"),
        };
        AutomationProperties.SetName(back, Localizer.Translate("Back"));
        back.Click += (_, _) => { Abandon(); ShowPicker(); };

        var icon = Icons.Make(preset, 34);
        icon.Margin = new Thickness(0, 0, 12, 0);
        header.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(20),
            Children =
            {
                back, icon,
                new StackPanel
                {
                    Children = { UiHelpers.Text(preset.Title, 16, true), UiHelpers.Text(preset.Subtitle, 12, false, true) },
                },
            },
        };

        // Suggests a name no existing drive uses. If "X" and "X 2" are taken, the loop tries "X",
        // then "X 2", then stops at "X 3".
        var taken = App.Drives.Select(d => d.Connection.DisplayName).ToHashSet();
        var name = preset.Title;
        for (var i = 2; taken.Contains(name); name = $"{preset.Title} {i}", i++) { }

        (nameView, this.name) = UiHelpers.Prompted("e.g. Office Server", "Name");
        // The text is set before the `TextChanged` handler is attached, so filling in the
        // suggestion does not trigger validation.
        this.name.Text = name;
        this.name.TextChanged += (_, _) => Validate();
        // Registered as "name", the key that guide steps use to point at this box.
        Track(this.name, "name");

        (rootView, rootPath) = UiHelpers.Prompted("Optional", "Folder or bucket");
        rootPath.TextChanged += (_, _) => Validate();
        Track(rootPath, "rootPath");

        if (preset.Guide.Stepped)
        {
            // Short pages, because nobody reads a screen full of instructions. Only the current
            // page is put in the window, so progress is never lost and back always works.
            pages = preset.Guide.Pages();
            // All pages are built now, so every option's getter is already in `values` before the
            // person reaches the last page and submits.
            for (var i = 0; i < pages.Count; i++) pageViews.Add(SteppedPage(i));
            form = new ContentControl();
            ShowForm();
            return;
        }

        // Plain layout: the form takes the remaining width, then a one-pixel rule, then a fixed
        // 300-pixel guide panel.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });

        // `Details` registers the option getters through `OptionField`, and `GuidePanel` adds the
        // tracked step rows that validation later updates.
        var left = new ScrollViewer { Content = Details(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var rule = UiHelpers.Divider();
        rule.Width = 1;
        rule.Height = double.NaN;
        Grid.SetColumn(rule, 1);
        var right = GuidePanel();
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(rule);
        grid.Children.Add(right);

        form = grid;
        ShowForm();
    }

    /// <summary>
    /// Rebuilds the footer and the `missing`/`connect` pair each time the setup is shown again,
    /// including after a failure or a page change.
    /// </summary>
    private void ShowForm()
    {
        back.Visibility = Visibility.Visible;
        missing = UiHelpers.Text("", 12, false, true);
        missing.VerticalAlignment = VerticalAlignment.Center;

        // Services that use a browser sign-in get a "Sign in with …" button in place of Connect.
        // Both run `Submit`.
        var next = preset.BrowserSignIn ? Localizer.Translate("Sign in with {0}", preset.SignInBrand) : "Connect";
        connect = UiHelpers.Action(next, () => Submit(), true, false);

        if (preset.Guide.Stepped)
        {
            ((ContentControl)form).Content = pageViews[page];
            body.Content = form;
            // With three pages, page 0 shows Cancel and Next, page 1 shows Back and Next, and page
            // 2 shows the missing-field text, Back and Connect.
            var finalPage = page == pages.Count - 1;
            footer.Content = UiHelpers.Row(
                finalPage ? missing : null,
                (page == 0 ? UiHelpers.Action("Cancel", Close, false, true) : UiHelpers.Action("Back", () => { page--; ShowForm(); })),
                finalPage ? connect : UiHelpers.Action("Next", () => { page++; ShowForm(); }, true, false));
        }
        else
        {
            body.Content = form;
            footer.Content = UiHelpers.Row(missing, UiHelpers.Action("Cancel", Close, false, true), connect);
        }

        // Which details are needed is known from the moment the page opens, not from the first edit.
        Validate();
    }

    /// <summary>One page of a stepped guide: either steps to follow on the service's website, or the
    /// fields to fill in.</summary>
    private UIElement SteppedPage(int index)
    {
        // `start` is the guide-wide number of this page's first step, so numbering runs on across
        // pages. With pages [[a, b], [c]], page 1 starts at 3. Each page must hold at least one
        // step.
        var guide = preset.Guide;
        var steps = pages[index];
        var start = guide.Steps.IndexOf(steps[0]) + 1;
        var last = index == pages.Count - 1;

        var column = new StackPanel { Margin = new Thickness(24), MaxWidth = 620 };

        // Progress, so a short guide doesn't read as something that will never end.
        var progress = new DockPanel();
        var dots = new StackPanel { Orientation = Orientation.Horizontal };
        // One dot per page: earlier pages green, the current one wider in the accent colour, and
        // later ones in the card stroke colour.
        for (var i = 0; i < pages.Count; i++)
        {
            var dot = new Border
            {
                Width = i == index ? 22 : 10, Height = 6, CornerRadius = new CornerRadius(3),
                Margin = new Thickness(6, 0, 0, 0),
                Background = i < index ? Brushes.SeaGreen : null, VerticalAlignment = VerticalAlignment.Center,
            };
            if (i == index) dot.SetResourceReference(Border.BackgroundProperty, SystemColors.AccentColorBrushKey);
            else if (i > index) dot.SetResourceReference(Border.BackgroundProperty, "CardStrokeColorDefaultBrush");
            dots.Children.Add(dot);
        }
        DockPanel.SetDock(dots, Dock.Right);
        progress.Children.Add(dots);
        progress.Children.Add(UiHelpers.Text(Localizer.Translate("Step {0} of {1}", index + 1, pages.Count), 12, true, true));
        column.Children.Add(progress);

        // A page counts as website instructions when its first step names no field. Otherwise it
        // is a page of fields to fill in.
        if (steps[0].Field == "")
        {
            // Getting the details, which in most services happens somewhere else entirely.
            column.Children.Add(UiHelpers.Spaced(UiHelpers.Text(index == 0 ? "First, make a key" : "On the website",
                20, true, false, true), 14));
            if (index == 0 && guide.Intro != "")
                column.Children.Add(UiHelpers.Spaced(UiHelpers.Text(guide.Intro, 13, false, true, true), 8));
            if (Facts(guide) is { } facts) column.Children.Add(facts);

            var plan = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            for (var i = 0; i < steps.Count; i++) plan.Children.Add(StepRow(start + i, steps[i]));
            column.Children.Add(plan);
        }
        else
        {
            // Filling the details Torvorix asks for.
            column.Children.Add(UiHelpers.Spaced(UiHelpers.Text("Now copy it into Torvorix", 20, true, false, true), 14));
            var fields = new List<UIElement>();
            // The name box is added to the last page only when no step anywhere in the guide
            // covers it.
            if (last && !guide.Steps.Any(st => st.Field == "name"))
                fields.Add(UiHelpers.Field("Name", true, "How this connection is labelled in File Explorer.", nameView));
            foreach (var step in steps)
            {
                // The sentence above the field it fills in, so it never has to be matched by sight.
                var area = new StackPanel();
                area.Children.Add(Rich(step.Text, 13, false));
                // A step naming a field with no matching control shows just its sentence.
                if (Control(step.Field) is { } field)
                    area.Children.Add(UiHelpers.Spaced(field, 8));
                // The first area is added as it is, and each later one gets an 18-pixel gap above
                // it.
                fields.Add(fields.Count == 0 ? area : UiHelpers.Spaced(area, 18));
            }
            if (last)
            {
                // Whatever basic options the guide never mentions are asked for at the end.
                var covered = guide.Steps.Select(st => st.Field).ToHashSet();
                foreach (var option in preset.Basic.Where(o => !covered.Contains(o.Name)))
                    fields.Add(UiHelpers.Spaced(OptionField(option), 18));
            }
            var card = UiHelpers.Card(fields.ToArray());
            card.Margin = new Thickness(0, 14, 0, 0);
            column.Children.Add(card);
        }

        return new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>The control for a field a guide step names, for the step's sentence to sit above.</summary>
    private FrameworkElement? Control(string field) => field switch
    {
        "name" => nameView,
        "rootPath" => UiHelpers.Field("Folder or bucket", false, "", rootView),
        "" => null,
        _ => preset.Basic.Concat(preset.Advanced).FirstOrDefault(o => o.Name == field) is { } option
            ? Built(option, Build(option, showHelp: false)) : null,
    };

    /// <summary>
    /// Records the getter under the option's name and returns just the view, so `values` is filled
    /// the same way `OptionField` fills it.
    /// </summary>
    private FrameworkElement Built(Option option, (FrameworkElement View, Func<string> Value) result)
    {
        values[option.Name] = result.Value;
        return result.View;
    }

    /// <summary>
    /// The plain form, top to bottom: name, browser sign-in (if used), connection options,
    /// location, and an advanced-options expander.
    /// </summary>
    private UIElement Details()
    {
        var column = new StackPanel { Margin = new Thickness(24) };

        column.Children.Add(UiHelpers.Group("", UiHelpers.Field("Name", true,
            "How this connection is labelled in File Explorer.", nameView)));

        if (preset.BrowserSignIn)
        {
            var brand = preset.SignInBrand;
            var sign = new Button
            {
                Content = Localizer.Translate("Sign in with {0}", brand),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(16, 8, 16, 8),
                Margin = new Thickness(0, 14, 0, 10),
            };
            sign.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
            // The large sign-in button runs the same `Submit` as the footer button.
            sign.Click += (_, _) => Submit();
            var privacy = new Hyperlink(new Run(Localizer.Translate("Privacy Policy")));
            // Opens the privacy page through `UiHelpers.Open`.
            privacy.Click += (_, _) => UiHelpers.Open("https://product.example/privacy");
            var note = UiHelpers.Text(Localizer.Translate("Your files stay between {0} and your PC. ", brand), 12, false, true, true);
            note.Inlines.Add(privacy);
            column.Children.Add(UiHelpers.Group("", UiHelpers.Text(Localizer.Translate("Sign in with {0}", brand), 14, true), UiHelpers.Spaced(
                UiHelpers.Text(Localizer.Translate("{0}'s sign-in page opens in your browser. Approve access there and Torvorix " +
                            "does the rest.", brand), 13, false, true, true), 6), sign, note));
        }

        if (preset.Basic.Count > 0)
        {
            // Options come in provider order, and the provider often puts a host and its port side by side.
            var rows = new List<FrameworkElement>();
            for (var i = 0; i < preset.Basic.Count; i++)
            {
                var option = preset.Basic[i];
                // When "host" is directly followed by "port", both share one row with the port 110
                // pixels wide, and `++i` skips the port on the next pass. Basic options [host,
                // port, user] become two rows: host with port, then user.
                if (option.Name == "host" && i + 1 < preset.Basic.Count && preset.Basic[i + 1].Name == "port")
                {
                    var pair = new Grid();
                    pair.ColumnDefinitions.Add(new ColumnDefinition());
                    pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                    var host = OptionField(option);
                    var port = OptionField(preset.Basic[++i]);
                    host.Margin = new Thickness(0, 0, 12, 0);
                    Grid.SetColumn(port, 1);
                    pair.Children.Add(host);
                    pair.Children.Add(port);
                    rows.Add(pair);
                    continue;
                }
                rows.Add(OptionField(option));
            }
            // Spacing is added above every row except the first.
            column.Children.Add(UiHelpers.Group("Connection", rows.Select((r, n) => n == 0 ? r : UiHelpers.Spaced(r, 18)).ToArray()));
        }

        // With a browser sign-in, the folder field goes into the advanced expander instead of its
        // own Location group, so it is placed only once.
        var folder = UiHelpers.Field(preset.BrowserSignIn ? "Folder" : "Folder or bucket", false,
            preset.BrowserSignIn ? "Show only this folder in File Explorer. Leave empty to show everything."
                                 : "Show only this folder or bucket in File Explorer, e.g. “photos” or " +
                                   "“my-bucket/backups”. Leave empty to show everything.", rootView);
        if (!preset.BrowserSignIn) column.Children.Add(UiHelpers.Group("Location", folder));

        if (preset.Advanced.Count > 0 || preset.BrowserSignIn)
        {
            // The card is only placed in the expander when it first opens.
            var options = new StackPanel();
            // The option fields are built now, even though they are shown later. This registers
            // their getters, so values the person never sees are still read at submission.
            if (preset.BrowserSignIn) options.Children.Add(folder);
            foreach (var o in preset.Advanced)
                options.Children.Add(UiHelpers.Spaced(OptionField(o), options.Children.Count == 0 ? 0 : 18));
            var card = UiHelpers.Card(options);
            card.Margin = new Thickness(0, 10, 0, 0);
            var expander = new Expander { Header = UiHelpers.Text("Advanced Options", 14, true) };
            // `??=` assigns the card only on the first expansion. Later expansions keep the same
            // content.
            expander.Expanded += (_, _) => expander.Content ??= card;
            column.Children.Add(expander);
        }
        return column;
    }

    /// <summary>
    /// `TryAdd` keeps the first control registered under a name. Focus changes feed `Highlight`,
    /// which updates the guide panel.
    /// </summary>
    private void Track(Control control, string option)
    {
        controls.TryAdd(option, control);
        control.GotKeyboardFocus += (_, _) => Highlight(option);
        control.LostKeyboardFocus += (_, _) => Highlight("");
    }

    private FrameworkElement OptionField(Option option)
    {
        var (view, value) = Build(option);
        values[option.Name] = value;
        return view;
    }

    /// <summary>
    /// Chooses a control for the option, in this order: check box for booleans, password box,
    /// location dropdown, fixed-choice dropdown, text box with a menu of common values, or a plain
    /// text box. Returns the view and a function that reads its current raw value.
    /// </summary>
    private (FrameworkElement View, Func<string> Value) Build(Option option, bool showHelp = true)
    {
        var helpText = showHelp ? option.Summary : "";

        if (option.IsBool)
        {
            // Starts ticked only when the default is exactly "true". Check boxes are neither
            // tracked nor validated, and always read as "true" or "false".
            var check = new CheckBox { Content = UiHelpers.Text(option.Label, 13, true), IsChecked = option.Default == "true" };
            AutomationProperties.SetName(check, Localizer.Translate(option.Label));
            var stack = new StackPanel { Children = { check } };
            if (helpText != "") stack.Children.Add(UiHelpers.Spaced(UiHelpers.Text(helpText, 12, false, true, true), 4));
            return (stack, () => check.IsChecked == true ? "true" : "false");
        }

        if (option.IsPassword)
        {
            var box = new PasswordBox();
            AutomationProperties.SetName(box, Localizer.Translate(option.Label));
            // Typing in the password box revalidates, because a required password can block
            // Connect.
            box.PasswordChanged += (_, _) => Validate();
            Track(box, option.Name);
            return (UiHelpers.Field(option.Label, option.Required, helpText, box), () => box.Password);
        }

        // Only examples with a non-empty value become places in a location dropdown.
        var choices = option.Examples.Where(e => e.Value != "").ToList();

        // Regions and endpoints get a list of known places, with a way to enter another.
        if (option.Location)
            return (UiHelpers.Field(option.Label, option.Required, helpText, Location(option, choices, out var where)), where);

        // Used when the option has examples and only those values are allowed.
        if (option.Examples.Count > 0 && option.Exclusive)
        {
            var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetName(combo, Localizer.Translate(option.Label));

            var items = option.Examples.Select(e => (Value: e.Value, Label: e.Label)).ToList();
            // When every example has a value, a leading blank entry is added. It reads "Choose…"
            // when there is no default, or "Default (x)" otherwise, and selecting it sends
            // nothing.
            if (option.Examples.All(e => e.Value != ""))
                items.Insert(0, ("", option.Default == "" ? Localizer.Translate("Choose…") : Localizer.Translate("Default ({0})", option.Default)));
            foreach (var item in items) combo.Items.Add(Localizer.Translate(item.Label));
            // Selects the entry whose value matches the default. With default "b" and examples a
            // and b, the items are ["", a, b] and index 2 is selected. An unmatched default falls
            // back to index 0.
            combo.SelectedIndex = Math.Max(0, items.FindIndex(e => e.Value == option.Default));
            combo.SelectionChanged += (_, _) => Validate();
            Track(combo, option.Name);
            return (UiHelpers.Field(option.Label, option.Required, helpText, combo),
                () => items[Math.Max(0, combo.SelectedIndex)].Value);
        }

        // With no placeholder, the default is shown in the empty box, so leaving it blank visibly
        // means the default.
        var (view, text) = UiHelpers.Prompted(option.Placeholder != "" ? option.Placeholder : option.Default, option.Label);
        text.TextChanged += (_, _) => Validate();
        Track(text, option.Name);

        if (option.Examples.Count == 0) return (UiHelpers.Field(option.Label, option.Required, helpText, view), () => text.Text);

        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition());
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Each common value becomes a menu item that writes its value into the box. Through
        // `TextChanged`, that also revalidates.
        var menu = new ContextMenu();
        foreach (var example in option.Examples)
        {
            var item = new MenuItem { Header = Localizer.Translate(example.Label) };
            item.Click += (_, _) => text.Text = example.Value;
            menu.Items.Add(item);
        }
        var list = new Button
        {
            Content = new TextBlock { Text = "\uE8FD", FontFamily = UiHelpers.IconFont },
            Padding = new Thickness(8), Margin = new Thickness(6, 0, 0, 0), ContextMenu = menu,
            ToolTip = Localizer.Translate("Common values"),
        };
        AutomationProperties.SetName(list, Localizer.Translate("{0} common values", option.Label));
        // A left click does not open a context menu on its own, so the menu is anchored to the
        // button and opened here.
        list.Click += (_, _) => { menu.PlacementTarget = list; menu.IsOpen = true; };

        Grid.SetColumn(list, 1);
        inner.Children.Add(view);
        inner.Children.Add(list);
        return (UiHelpers.Field(option.Label, option.Required, helpText, inner), () => text.Text);
    }

    /// <summary>A dropdown of known places, with an "Other…" entry that reveals a box for anywhere else.</summary>
    private FrameworkElement Location(Option option, List<Example> choices, out Func<string> value)
    {
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(combo, Localizer.Translate(option.Label));
        // Items are laid out as a placeholder at 0, one entry per choice, and "Other…" last. The
        // placeholder reads "Automatic" only for the plain S3 preset's region.
        combo.Items.Add(Localizer.Translate(preset.Id == "s3" && option.Name == "region" ? "Automatic" : "Choose…"));
        foreach (var example in choices) combo.Items.Add(Localizer.Translate(example.Place));
        combo.Items.Add(Localizer.Translate("Other…"));
        combo.SelectedIndex = 0;

        var (other, text) = UiHelpers.Prompted(
            option.Name == "endpoint" ? "e.g. s3.example.com"
                                      : "Enter it as your provider writes it",
            Localizer.Translate("{0} other", option.Label));
        other.Visibility = Visibility.Collapsed;
        other.Margin = new Thickness(0, 6, 0, 0);

        // Under the dropdown, the value the chosen place stands for.
        var caption = UiHelpers.Text("", 12, false, true);
        caption.Margin = new Thickness(0, 6, 0, 0);
        caption.Visibility = Visibility.Collapsed;

        // "Other…" reveals the free-text box. The caption showing the chosen value appears only
        // when a known place is selected.
        combo.SelectionChanged += (_, _) =>
        {
            other.Visibility = combo.SelectedIndex == combo.Items.Count - 1 ? Visibility.Visible : Visibility.Collapsed;
            caption.Text = Localizer.Translate(option.Name == "endpoint" ? "Endpoint" : "Region") + ": " + SelectedValue();
            caption.Visibility = other.Visibility != Visibility.Visible && SelectedValue() != "" ? Visibility.Visible : Visibility.Collapsed;
            Validate();
        };
        text.TextChanged += (_, _) => Validate();
        Track(combo, option.Name);

        // Last item gives the typed text, placeholder or no selection gives "", and any other
        // index i gives `choices[i - 1]`. With choices [p, q], index 2 reads q's value and index 3
        // reads the text box.
        string SelectedValue() => combo.SelectedIndex == combo.Items.Count - 1 ? text.Text
                          : combo.SelectedIndex <= 0 ? "" : choices[combo.SelectedIndex - 1].Value;
        // The getter is the local function itself, so it reads the dropdown and box at call time,
        // not their state now.
        value = SelectedValue;

        var stack = new StackPanel();
        stack.Children.Add(combo);
        stack.Children.Add(other);
        stack.Children.Add(caption);
        return stack;
    }

    private void Validate()
    {
        // Returns until `ShowForm` has created the Connect button.
        if (connect == null) return;
        // Finds the first required, non-boolean basic option whose getter returns only blanks.
        // Options with no registered getter are skipped, and advanced options are never checked.
        var unanswered = preset.Basic.FirstOrDefault(o =>
            o.Required && !o.IsBool && values.TryGetValue(o.Name, out var read) && read().Trim() == "");
        missing.Text = unanswered == null ? "" : Localizer.Translate("{0} is required", unanswered.Label);
        // Connect also needs a non-blank name. Every validation then updates the guide ticks.
        connect.IsEnabled = unanswered == null && name.Text.Trim() != "";
        RefreshSteps();
    }

    // ---------- the guide panel ----------

    private UIElement GuidePanel()
    {
        var guide = preset.Guide;
        var column = new StackPanel { Margin = new Thickness(20) };

        column.Children.Add(UiHelpers.Text(Localizer.Translate("How to connect {0}", preset.Title), 14, true, false, true));
        if (guide.Intro != "")
            column.Children.Add(UiHelpers.Spaced(UiHelpers.Text(guide.Intro, 13, false, true, true), 12));

        if (Facts(guide) is { } facts) column.Children.Add(facts);

        var plan = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Steps are numbered from 1 in guide order.
        for (var i = 0; i < guide.Steps.Count; i++) plan.Children.Add(StepRow(i + 1, guide.Steps[i], track: true));
        column.Children.Add(plan);

        // A link to the full guide appears only when the guide has a help slug.
        if (guide.HelpSlug != "")
        {
            var link = new Hyperlink(new Run(Localizer.Translate("Open the full guide")));
            link.Click += (_, _) => UiHelpers.Open("https://product.example/help/" + guide.HelpSlug);
            column.Children.Add(UiHelpers.Spaced(new TextBlock { Inlines = { link } }, 12));
        }
        return new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>The guide's facts as a two-column table, or nothing when it has none.</summary>
    private static Border? Facts(Guide guide)
    {
        // Returning null lets callers add the table only when it exists.
        if (guide.Facts.Count == 0) return null;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // One auto-height row per fact, with the label in an auto-width column and the value
        // filling the rest.
        for (var n = 0; n < guide.Facts.Count; n++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = UiHelpers.Text(guide.Facts[n].Label, 13, false, true);
            label.Margin = new Thickness(0, 2, 12, 2);
            var value = UiHelpers.Text(guide.Facts[n].Value, 13, true, false, true);
            value.Margin = new Thickness(0, 2, 0, 2);
            Grid.SetRow(label, n);
            Grid.SetRow(value, n);
            Grid.SetColumn(value, 1);
            grid.Children.Add(label);
            grid.Children.Add(value);
        }
        var box = new Border
        {
            Child = grid, Padding = new Thickness(12), CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 12, 0, 0),
        };
        box.SetResourceReference(Border.BackgroundProperty, "SubtleFillColorSecondaryBrush");
        return box;
    }

    /// <summary>
    /// Builds one numbered guide row. The badge holds both the number and a hidden tick, and
    /// `RefreshSteps` switches between them later.
    /// </summary>
    private UIElement StepRow(int number, GuideStep step, bool track = false)
    {
        var badge = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 10, 0) };
        badge.SetResourceReference(Border.BackgroundProperty, SystemColors.AccentColorBrushKey);
        var num = new TextBlock { Text = number.ToString(), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var tick = new TextBlock { Text = Tick, FontFamily = UiHelpers.IconFont, FontSize = 11, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        badge.Child = new Grid { Children = { num, tick } };

        var text = new StackPanel();
        text.Children.Add(Rich(step.Text));

        // A step that happens on a website links to it.
        if (step.LinkUrl != "")
        {
            var link = new Hyperlink(new Run(Localizer.Translate(step.LinkTitle)));
            link.Click += (_, _) => UiHelpers.Open(step.LinkUrl);
            text.Children.Add(UiHelpers.Spaced(new TextBlock { Inlines = { link } }, 6));
        }

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(text, 1);
        grid.Children.Add(badge);
        grid.Children.Add(text);

        var row = new Border { Child = grid, Padding = new Thickness(8), CornerRadius = new CornerRadius(8), Background = Brushes.Transparent, Margin = new Thickness(0, 0, 0, 6) };
        // Only rows in the side panel are tracked. A tracked row that names a field also becomes
        // clickable and focuses that field's control, if one was registered.
        if (track)
        {
            guideRows.Add((step, row, badge, num, tick));
            if (step.Field != "")
            {
                row.ToolTip = Localizer.Translate("Go to this field");
                row.Cursor = Cursors.Hand;
                row.MouseLeftButtonUp += (_, _) => { if (controls.TryGetValue(step.Field, out var c)) c.Focus(); };
            }
        }
        return row;
    }

    /// <summary>
    /// Records which field has focus and redraws the guide so that field's row is highlighted.
    /// </summary>
    private void Highlight(string option)
    {
        focused = option;
        RefreshSteps();
    }

    /// <summary>
    /// Name and folder come straight from their text boxes, which may not exist yet. Any other
    /// field uses its getter, and an unknown field reads as "".
    /// </summary>
    private string FieldText(string field) => field switch
    {
        "name" => name?.Text ?? "",
        "rootPath" => rootPath?.Text ?? "",
        _ => values.TryGetValue(field, out var read) ? read() : "",
    };

    /// <summary>Ticks off each step whose field is filled in, and highlights the one being worked on.</summary>
    private void RefreshSteps()
    {
        if (guideRows.Count == 0) return;

        // A step with no field has nothing to say about whether it is filled in.
        var filled = guideRows.Select(r => r.Step.Field == "" ? (bool?)null : FieldText(r.Step.Field).Trim() != "").ToList();

        // A step with no field of its own counts as done once a later field is filled in.
        var values = filled.Select((f, i) => f ?? filled.Skip(i + 1).Any(x => x == true)).ToList();
        var working = values.IndexOf(false);
        for (var i = 0; i < guideRows.Count; i++)
        {
            var (step, row, badge, number, tick) = guideRows[i];
            // A row is current if it is the first unfinished one or its field has focus, so two
            // rows can be highlighted at once.
            var current = i == working || (step.Field != "" && step.Field == focused);

            // A finished row that is not current shows a tick on a green badge. Otherwise the
            // number shows on an accent badge if current, or a neutral one if not.
            number.Visibility = values[i] && !current ? Visibility.Collapsed : Visibility.Visible;
            tick.Visibility = number.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            if (values[i] && !current) badge.Background = Brushes.SeaGreen;
            else if (current) badge.SetResourceReference(Border.BackgroundProperty, SystemColors.AccentColorBrushKey);
            else badge.SetResourceReference(Border.BackgroundProperty, "CardStrokeColorDefaultBrush");
            if (current || values[i]) number.Foreground = Brushes.White;
            else number.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

            // Only current rows get the subtle background. Every other row is reset to
            // transparent.
            if (current) row.SetResourceReference(Border.BackgroundProperty, "SubtleFillColorSecondaryBrush");
            else row.Background = Brushes.Transparent;
        }
    }

    // ---------- status screens ----------

    /// <summary>Replaces the body with a status message. <paramref name="glyph"/> puts an icon above the
    /// title, tinted with <paramref name="tint"/> or else the accent colour.</summary>
    private void ShowStatus(string title, string? message, bool busy, UIElement? actions = null,
        string glyph = "", Brush? tint = null)
    {
        // Evaluated before the body is replaced: Back stays visible only when this status replaces
        // the form, not another status or question screen.
        back.Visibility = body.Content == form ? Visibility.Visible : Visibility.Collapsed;

        var column = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 480 };
        if (glyph != "")
        {
            var icon = new TextBlock
            {
                Text = glyph, FontFamily = UiHelpers.IconFont, FontSize = 44, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14),
            };
            if (tint != null) icon.Foreground = tint;
            else icon.SetResourceReference(TextBlock.ForegroundProperty, SystemColors.AccentColorBrushKey);
            column.Children.Add(icon);
        }
        // Busy screens show an indeterminate progress bar above the title.
        if (busy) column.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 220, Margin = new Thickness(0, 0, 0, 18) });
        var heading = UiHelpers.Text(title, 16, true, false, true);
        heading.TextAlignment = TextAlignment.Center;
        column.Children.Add(heading);
        if (message != null)
        {
            var text = UiHelpers.Text(message, 13, false, true, true);
            text.TextAlignment = TextAlignment.Center;
            column.Children.Add(UiHelpers.Spaced(text, 10));
        }
        if (actions != null) column.Children.Add(actions);

        body.Content = column;
    }

    /// <summary>
    /// A busy screen whose only button is Cancel. Cancel closes the window, and `Abandon` cancels
    /// the running work.
    /// </summary>
    private void Working(string title)
    {
        ShowStatus(title, null, true);
        footer.Content = UiHelpers.Row(UiHelpers.Action("Cancel", Close, false, true));
    }

    private void Failed(string message, bool fixFolder = false)
    {
        ShowStatus("That didn't work", message, false, null, Warning, Brushes.DarkOrange);
        var saveAnyway = UiHelpers.Action("Save Anyway", () => Run(() => Save(work!.Token)));
        saveAnyway.ToolTip = Localizer.Translate("Keep this connection even though Torvorix couldn't reach it right now");
        saveAnyway.Margin = new Thickness(0);
        // "Save Anyway" is offered only when the engine already holds a remote for this attempt.
        footer.Content = UiHelpers.Row(remoteCreated ? saveAnyway : null, UiHelpers.Action("Cancel", Close, false, true),
            UiHelpers.Action("Edit Details", () =>
            {
                // In a stepped guide, a folder problem jumps to the page with the folder step. If
                // no page has one, `FindIndex` gives -1 and the first page is used.
                if (fixFolder && preset.Guide.Stepped)
                    page = Math.Max(0, pages.FindIndex(p => p.Any(st => st.Field == "rootPath")));
                ShowForm();
                if (!fixFolder) return;

                // Straight to the folder box, since that is what needs changing.
                Dispatcher.BeginInvoke(() => { rootPath.BringIntoView(); rootPath.Focus(); rootPath.SelectAll(); },
                    DispatcherPriority.Loaded);
            }, true, false));
    }

    // ---------- connecting ----------

    /// <summary>Creates the connection from what was entered, removing any half-made one first.</summary>
    private async Task Submit()
    {
        // Cancelling the old source stops any earlier attempt before this one starts.
        work?.Cancel();
        work = new CancellationTokenSource();
        var cancel = work.Token;
        // Each attempt may offer every OneDrive drive again.
        triedDrives.Clear();

        await Run(async () =>
        {
            // Deletes the remote left by an earlier failed attempt, so `config/create` starts
            // clean under the same `remoteId`.
            await RemoveRemote();

            // Later sources override earlier ones: preset auto values, then OAuth app and fixed
            // values, then the person's answers, then sign-in parameters.
            var configured = new Dictionary<string, string>(preset.AutoValues);
            foreach (var (field, value) in OAuthApps.For(preset.Id).Concat(preset.Fixed))
                configured[field] = value;
            foreach (var option in preset.Basic.Concat(preset.Advanced))
            {
                if (!values.TryGetValue(option.Name, out var read)) continue;
                var answer = read().Trim();
                // An answer is sent only if it is non-blank and either differs from the default or
                // the option is marked `Needed`. A port typed as its own default is left out
                // unless needed.
                if (answer != "" && (answer != option.Default || option.Needed)) configured[option.Name] = answer;
            }

            NormalizeHost(configured);

            // A browser sign-in is given the page to show once it completes.
            foreach (var (field, value) in SignInParameters())
                configured[field] = value;

            Working("Saving connection…");
            // Creation is non-interactive. A question in the reply comes back as a state, which
            // `Handle` answers. The call may take up to 900 seconds.
            var result = await Engine.Call("config/create", new
            {
                name = remoteId, type = preset.Backend,
                parameters = configured, opt = new { nonInteractive = true, noResult = true },
            }, timeoutSeconds: 900, cancel: cancel);

            // Set only once creation succeeds, so any later failure leaves a remote that "Save
            // Anyway" or cleanup can act on.
            remoteCreated = true;
            await Handle(result, cancel);
            await Engine.SetAmazonBucketRegions();
        });
    }

    /// <summary>
    /// Runs one step of the attempt. Cancellation ends silently; any other exception is logged and
    /// shown through `Failed`, with a sign-in prefix if a browser sign-in was open.
    /// </summary>
    private async Task Run(Func<Task> step)
    {
        try { await step(); }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            AppPaths.Write($"add {preset.Id} failed: {e.Message}");
            Failed((signingIn ? Localizer.Translate("Sign-in didn't complete. ") : "") + e.Message);
            signingIn = false;
        }
    }

    /// <summary>What a browser sign-in carries: the page shown once it finishes.</summary>
    private Dictionary<string, string> SignInParameters() => preset.BrowserSignIn
        ? new Dictionary<string, string> { ["config_template"] = Catalog.Shared.ResultPage }
        : new Dictionary<string, string>();

    /// <summary>Answers services' questions until the connection is made, including OAuth.</summary>
    private async Task Handle(JsonElement result, CancellationToken cancel)
    {
        var state = result.TryGetProperty("State", out var text) ? text.GetString() ?? "" : "";
        var error = result.TryGetProperty("Error", out var fault) ? fault.GetString() ?? "" : "";

        if (state != "" && result.TryGetProperty("Option", out var option) && option.ValueKind == JsonValueKind.Object)
        {
            var question = Question(option);

            // These two are always answered yes; the first means the browser sign-in is starting.
            if (question.Name == "config_is_local") { ShowSigningIn(); await Reply(state, "true", cancel); return; }
            if (question.Name == "config_refresh_token") { await Reply(state, "true", cancel); return; }

            // OneDrive lists every drive there is; the likeliest one not yet tried is picked.
            if (preset.Id == "onedrive" && question.Name == "config_driveid")
            {
                // Drives are tried in `OrderDrives` order, skipping any already tried this
                // attempt. When all have been tried, the attempt fails with a message.
                var pick = OrderDrives(question.Examples).FirstOrDefault(d => !triedDrives.Contains(d))
                    ?? throw new EngineException(Localizer.Translate("Torvorix couldn't open your OneDrive. " +
                        "Try again, or email support if this keeps happening."));
                triedDrives.Add(pick);
                await Reply(state, pick, cancel);
                return;
            }

            // Known questions are answered without asking.
            var answer = AutoAnswer(question);
            if (answer != null) { await Reply(state, answer, cancel); return; }

            // Anything else is put to the person. Their answer continues the loop from the
            // Continue button.
            ShowQuestion(state, question, error);
            return;
        }

        // An error after a drive was tried is answered so that another drive can be offered.
        if (error != "" && triedDrives.Count > 0 && state != "") { await Reply(state, "", cancel); return; }
        // An error with nothing left to answer ends the attempt. `Run` catches it and shows it.
        if (error != "") throw new EngineException(error);

        await Verify(cancel);
    }

    /// <summary>
    /// Drives labelled "OneDrive…" rank 0, the two named system libraries rank 2, and everything
    /// else ranks 1. The sort is stable, so drives keep the engine's order within a rank. Only the
    /// values are returned.
    /// </summary>
    private static IEnumerable<string> OrderDrives(List<Example> drives) => drives
        .OrderBy(drive => drive.Label.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase) ? 0
            : drive.Label.StartsWith("PersonalCacheLibrary", StringComparison.OrdinalIgnoreCase)
           || drive.Label.StartsWith("ODCMetadataArchive", StringComparison.OrdinalIgnoreCase) ? 2 : 1)
        .Select(drive => drive.Value);

    /// <summary>
    /// Turns the engine's question into an option that `Build` can show. It throws if the question
    /// has no Name, and its label is always "Answer".
    /// </summary>
    private static Option Question(JsonElement json) => new()
    {
        Name = json.GetProperty("Name").GetString() ?? "",
        Label = "Answer",
        Summary = json.TryGetProperty("Help", out var help) ? help.GetString() ?? "" : "",
        Default = json.TryGetProperty("DefaultStr", out var def) ? def.GetString() ?? "" : "",
        IsPassword = json.TryGetProperty("IsPassword", out var secret) && secret.GetBoolean(),
        IsBool = json.TryGetProperty("Type", out var kind) && kind.GetString() == "bool",
        Exclusive = json.TryGetProperty("Exclusive", out var exclusive) && exclusive.GetBoolean(),
        Examples = json.TryGetProperty("Examples", out var examples) && examples.ValueKind == JsonValueKind.Array
            ? examples.EnumerateArray().Select(x =>
            {
                var value = x.GetProperty("Value").GetString() ?? "";
                var help = x.TryGetProperty("Help", out var h) ? h.GetString() ?? "" : "";
                // An example labelled in Help "First line\nmore" with value "v1" gets the label
                // "First line — v1". An empty first line, or one equal to the value, leaves just
                // the value.
                var place = help.Split('\n')[0];
                return new Example { Value = value, Label = place == "" || place == value ? value : place + " — " + value };
            }).ToList()
            : [],
    };

    /// <summary>
    /// Fixed answers for known questions, chosen by preset id and question name. Returns null for
    /// anything not listed.
    /// </summary>
    private string? AutoAnswer(Option option) => (preset.Id, option.Name) switch
    {
        ("onedrive" or "sharepoint", "config_type") => preset.Id == "onedrive" ? "onedrive" : "search",
        (_, "config_drive_ok") => "true",
        ("drive", "config_shared_client_id") => "true",
        ("drive", "config_change_team_drive" or "config_team_drive") => "false",
        _ => null,
    };

    /// <summary>
    /// Shows one engine question with its help above the input. Back is hidden, and any error from
    /// the previous answer is shown on top.
    /// </summary>
    private void ShowQuestion(string state, Option option, string error)
    {
        back.Visibility = Visibility.Collapsed;
        // Help is left out of the control because the summary above already shows it.
        var input = Build(option, showHelp: false);
        var summary = UiHelpers.Text(option.Summary.Trim(), 13, false, false, true);
        summary.Margin = new Thickness(0, 0, 0, 14);
        var card = UiHelpers.Card(summary, input.View);

        var column = new StackPanel { Margin = new Thickness(24) };
        if (error != "") column.Children.Add(UiHelpers.Spaced(UiHelpers.Text(error, 13, false, false, true), 0));
        column.Children.Add(UiHelpers.Spaced(card, error == "" ? 0 : 18));
        body.Content = new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // The token is captured now, so Continue belongs to the attempt that asked the question.
        var token = work!.Token;
        footer.Content = UiHelpers.Row(UiHelpers.Action("Cancel", Close, false, true),
            UiHelpers.Action("Continue", () => Run(() => Reply(state, input.Value(), token)), true, false));
    }

    private void ShowSigningIn()
    {
        // From here on, failures mention sign-in, `Reply` keeps this screen up, and closing
        // restarts the engine.
        signingIn = true;
        ShowStatus("Finish signing in in your browser",
            Localizer.Translate("A sign-in page for {0} has opened in your browser. Approve access there and Torvorix finishes " +
                "the rest.", preset.Title), busy: true, glyph: Person);
        footer.Content = UiHelpers.Row(UiHelpers.Action("Cancel", Close, false, true));
    }

    private async Task Reply(string state, string value, CancellationToken cancel)
    {
        // Captured before the call, because this reply is what ends the browser wait.
        var wasSigningIn = signingIn;

        // While the browser sign-in is open, its status stays on screen.
        if (!wasSigningIn)
            Working("Setting up…");

        // Continues the engine conversation at `state` with the person's or automatic answer.
        var result = await Engine.Call("config/update", new
        {
            name = remoteId,

            // A browser-based sign-in has to be carried to the update that continues it too.
            parameters = SignInParameters(), opt = new { nonInteractive = true, noResult = true, state, result = value, @continue = true },
        }, timeoutSeconds: 900, cancel: cancel);

        // Once a sign-in reply returns, the flag is cleared and the window is brought back to the
        // front after the browser.
        if (wasSigningIn) { signingIn = false; Activate(); }

        // The new reply may hold another question, so the loop goes round again.
        await Handle(result, cancel);
    }

    /// <summary>The connection is built. Check it can be reached, and fix the folder if it can't.</summary>
    private async Task Verify(CancellationToken cancel)
    {
        var connection = NewConnection();

        // Without a region, find the one the buckets are in.
        if (preset is { Id: "s3" } && !(values.TryGetValue("region", out var region) && region() != ""))
        {
            var failure = await FindAmazonRegion(connection, cancel);
            if (failure != null) { Failed(failure); return; }
        }

        Working(Localizer.Translate("Connecting to {0}…", preset.Title));
        try
        {
            // Listing the connection's root is the reachability check, with a 45-second limit.
            await Engine.Call("operations/list", new { fs = connection.Fs, remote = "",
                opt = new { noModTime = true, noMimeType = true } }, timeoutSeconds: 45, cancel: cancel);
        }
        catch (EngineException caught) when (caught.CantListBuckets && string.IsNullOrEmpty(connection.RootPath))
        {
            Failed(Localizer.Translate("This key can't list your buckets. Enter your bucket name under Folder or bucket, " +
                       "then try again."), fixFolder: true);
            return;
        }
        catch (EngineException caught) when (preset.Backend == "s3" && !string.IsNullOrEmpty(connection.RootPath)
                                             && (caught.IsMissingBucket || caught.IsAccessDenied))
        {
            // A missing bucket and a forbidden one need different advice.
            var bucket = connection.RootPath.Split('/').First();
            Failed(caught.IsMissingBucket
                ? Localizer.Translate("There's no bucket called “{0}”. Check the name under Folder or bucket.", bucket)
                : Localizer.Translate("This key can't open “{0}”. Check the bucket name, and that the key is allowed to use " +
                      "that bucket.", bucket), fixFolder: true);
            return;
        }
        catch (EngineException caught)
        {
            Failed(Localizer.Translate("Torvorix couldn't open this connection:\n{0}", caught.Message));
            return;
        }
        // Only a listing that succeeds leads to saving.
        await Save(cancel);
    }

    /// <summary>Works out which region the buckets live in and saves it; returns a message when the
    /// buckets disagree.</summary>
    private async Task<string?> FindAmazonRegion(Connection connection, CancellationToken cancel)
    {
        Working("Finding your buckets' region…");

        List<string> buckets;
        var named = connection.RootPath.Split('/').First();
        if (named != "") buckets = [named];
        else
        {
            try
            {
                var listed = await Engine.Call("operations/list", new
                {
                    fs = remoteId + ":", remote = "",
                    opt = new { dirsOnly = true },
                }, timeoutSeconds: 45, cancel: cancel);
                buckets = listed.GetProperty("list").EnumerateArray()
                    .Select(e => e.GetProperty("Name").GetString() ?? "").Where(n => n != "").ToList();
            }
            catch (EngineException) { return null; }
        }

        // Up to 25 buckets are queried at once. Buckets with no answer are dropped, and the
        // regions are de-duplicated.
        var regions = (await Task.WhenAll(buckets.Take(25).Select(AmazonRegion)))
            .OfType<string>().Distinct().ToList();
        if (regions.Count == 0) return null;
        if (regions.Count > 1)
            return Localizer.Translate("Your buckets are in different regions ({0}). Choose a region, or enter one bucket under Folder or bucket.",
                string.Join(", ", regions.Order()));

        try
        {
            // Stores the single region found, then clears the engine's cache so the next listing
            // uses the updated remote. Failures here are ignored.
            await Engine.Call("config/update", new { name = remoteId, parameters = new Dictionary<string, string> { ["region"] = regions[0] },
                opt = new { nonInteractive = true } }, timeoutSeconds: 45, cancel: cancel);
            await Engine.Call("fscache/clear", new { }, timeoutSeconds: 45, cancel: cancel);
        }
        catch (EngineException) { }
        return null;
    }

    /// <summary>
    /// Shared by every region lookup. Each request is given at most 10 seconds.
    /// </summary>
    private static readonly HttpClient Amazon = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>A bucket's region from the header it answers with, available before anyone is signed in.</summary>
    private static async Task<string?> AmazonRegion(string bucket)
    {
        // Dotted names go in the path rather than the host name.
        var url = bucket.Contains('.')
            ? "https://s3.amazonaws.com/" + Uri.EscapeDataString(bucket)
            : $"https://{bucket}.s3.amazonaws.com/";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            using var response = await Amazon.SendAsync(request);
            // The region is read from the `x-amz-bucket-region` response header. A missing header,
            // or any failure, gives null.
            return response.Headers.TryGetValues("x-amz-bucket-region", out var found)
                ? found.FirstOrDefault() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A connection record built from the current form. " /photos/2024/ " becomes "photos/2024"
    /// because whitespace, slashes and backslashes are trimmed from both ends.
    /// </summary>
    private Connection NewConnection() => new()
    {
        Id = remoteId, DisplayName = name.Text.Trim(), PresetId = preset.Id, Backend = preset.Backend,
        RootPath = rootPath.Text.Trim().Trim('/', '\\', ' '), CreatedAt = DateTime.UtcNow,
    };

    /// <summary>
    /// Opens the drive and saves the connection list. Clearing `remoteCreated` and setting
    /// `finished` keeps closing from deleting what was just saved.
    /// </summary>
    private async Task Save(CancellationToken cancel)
    {
        Working("Adding to File Explorer…");
        var drive = await App.Open(NewConnection());
        App.SaveConnections();
        remoteCreated = false;
        finished = true;

        // A connection someone does not yet have a licence for is still saved and still opens in
        // Torvorix, so it is worth naming the one thing that is missing.
        var licensed = Licence.Licensed;
        var finish = new Button
        {
            Content = Localizer.Translate(licensed ? "Show in File Explorer" : "Open in File Explorer"), Padding = new Thickness(18, 8, 18, 8),
            Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
        };
        finish.SetResourceReference(StyleProperty, "AccentButtonStyle");
        finish.Click += (_, _) => { drive.ShowInExplorer(); Close(); };
        if (licensed)
            ShowStatus(Localizer.Translate("{0} is ready", drive.Connection.DisplayName), "You'll find it in File Explorer's " +
                "sidebar. Files download when you open them.", false, finish,
                Tick, Brushes.SeaGreen);
        else
            ShowStatus(Localizer.Translate("{0} is saved", drive.Connection.DisplayName),
                "The connection works. Open it from Torvorix. Keeping it in File Explorer's sidebar needs a " +
                "Torvorix licence.", false, finish, Tick, Brushes.SeaGreen);
        footer.Content = UiHelpers.Row(UiHelpers.Action("Done", Close, true, false));
    }

    /// <summary>
    /// The flag is cleared before the call, so the same remote is never deleted twice.
    /// </summary>
    private async Task RemoveRemote()
    {
        if (!remoteCreated) return;
        remoteCreated = false;
        await Engine.Call("config/delete", new { name = remoteId }, timeoutSeconds: 45);
    }

    private void Abandon()
    {
        // Cancelling first stops any engine call waiting on this attempt.
        work?.Cancel();
        if (finished) return;
        var wasSigningIn = signingIn;
        signingIn = false;
        // The remote is taken now, on the UI thread: another service chosen before the cleanup
        // runs gets a new remoteId, which must be neither deleted nor left to this cleanup.
        var (id, created) = (remoteId, remoteCreated);
        remoteCreated = false;
        // Cleanup runs off the UI thread so that closing the window never waits on the engine.
        _ = Task.Run(async () =>
        {
            try
            {
                // A sign-in held open is a background listener still watching the approval page,
                // and one whose window just closed must not finish the connection afterwards.
                if (wasSigningIn) await Engine.Restart();
                if (created) await Engine.Call("config/delete", new { name = id }, timeoutSeconds: 45);
            }
            catch (Exception e) { AppPaths.Write($"could not clear {id}: {e.Message}"); }
        });
    }

    private static void NormalizeHost(Dictionary<string, string> values)
    {
        if (!values.TryGetValue("host", out var host) || host.Trim() == "") return;
        host = host.Trim();
        var scheme = host.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) host = host[(scheme + 3)..];
        var path = host.IndexOf('/');
        if (path >= 0) host = host[..path];

        var at = host.LastIndexOf('@');
        // The last "@" splits off the user, so a user name containing "@" stays whole.
        if (at >= 0) { if (!values.TryGetValue("user", out var u) || u == "") values["user"] = host[..at]; host = host[(at + 1)..]; }

        // A bracketed IPv6 address is left alone, and an unbracketed host with more than one colon
        // is not split.
        if (!host.StartsWith('['))
        {
            if (host.Count(c => c == ':') == 1 && int.TryParse(host[(host.IndexOf(':') + 1)..], out var port))
            {
                host = host[..host.IndexOf(':')];
                // A port found in the host replaces any port entered separately.
                values["port"] = port.ToString();
            }
        }
        values["host"] = host;
    }
}
