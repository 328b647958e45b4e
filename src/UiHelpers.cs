using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Torvorix;

/// <summary>The controls every window is built from, so they look and read alike.</summary>
public static class UiHelpers
{
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>A line of translated text; muted text is the secondary colour.</summary>
    public static TextBlock Text(string text, double size = 13, bool bold = false, bool muted = false,
        bool wrap = false, bool center = false)
    {
        var block = new TextBlock
        {
            Text = Localizer.Translate(text),
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextAlignment = center ? TextAlignment.Center : TextAlignment.Left,
        };
        if (muted) block.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return block;
    }

    /// <summary>A button; the primary one is the accent button, an outline one is drawn without a fill.</summary>
    public static Button Action(string title, Action click, bool primary = false, bool outline = false)
    {
        var button = new Button
        {
            Content = Localizer.Translate(title),
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(8, 0, 0, 0),
            MinWidth = 80,
            IsDefault = primary,
        };
        if (primary) button.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
        else if (outline) button.Background = Brushes.Transparent;
        AutomationProperties.SetName(button, Localizer.Translate(title));
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Puts space above an element and hands it back.</summary>
    public static T Spaced<T>(this T element, double top) where T : FrameworkElement
    {
        var margin = element.Margin;
        element.Margin = new Thickness(margin.Left, top, margin.Right, margin.Bottom);
        return element;
    }

    /// <summary>A thin rule across, or down when given a width.</summary>
    public static Border Divider()
    {
        var line = new Border { Height = 1 };
        line.SetResourceReference(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
        return line;
    }

    /// <summary>A small round mark in a drive's state colour.</summary>
    public static Border Dot(Brush colour) => new()
    {
        Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = colour,
        Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Red with a problem, grey while disconnected or checking, green when connected.</summary>
    public static Brush DotColour(Drive drive) =>
        drive.Problem != null ? Brushes.IndianRed
        : !drive.Connection.Mounted || drive.Checking ? Brushes.Gray
        : Brushes.SeaGreen;

    /// <summary>A text box that shows a hint while it is empty.</summary>
    public static (FrameworkElement View, TextBox Box) Prompted(string placeholder, string name)
    {
        var box = new TextBox { Padding = new Thickness(6, 4, 6, 4) };
        AutomationProperties.SetName(box, Localizer.Translate(name));
        var hint = Text(placeholder, muted: true);
        hint.Margin = new Thickness(9, 5, 9, 5);
        hint.IsHitTestVisible = false;
        box.TextChanged += (_, _) => hint.Visibility = box.Text == "" ? Visibility.Visible : Visibility.Collapsed;
        return (new Grid { Children = { box, hint } }, box);
    }

    /// <summary>A labelled control, its label marked when an answer is required, with help under it.</summary>
    public static StackPanel Field(string label, bool required, string help, UIElement control)
    {
        var field = new StackPanel();
        var heading = Text(label, 13, bold: true);
        if (required) heading.Text += " *";
        field.Children.Add(heading);
        field.Children.Add(Spaced(new ContentControl { Content = control, Focusable = false }, 6));
        if (help != "") field.Children.Add(Spaced(Text(help, 12, muted: true, wrap: true), 4));
        return field;
    }

    /// <summary>A section: an optional heading over a card of its parts.</summary>
    public static StackPanel Group(string title, params UIElement[] children)
    {
        var group = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        if (title != "") group.Children.Add(Text(title, 14, bold: true));
        var card = Card(children);
        if (title != "") card.Margin = new Thickness(0, 8, 0, 0);
        group.Children.Add(card);
        return group;
    }

    /// <summary>A rounded panel holding its parts one under another.</summary>
    public static Border Card(params UIElement[] children)
    {
        var column = new StackPanel();
        foreach (var child in children) column.Children.Add(child);
        var card = new Border { Child = column, Padding = new Thickness(16), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        card.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        return card;
    }

    /// <summary>A window's footer: its parts side by side at the right, leaving out the ones that are null.</summary>
    public static Border Row(params UIElement?[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var item in items.OfType<UIElement>()) row.Children.Add(item);
        return new Border { Child = row, Padding = new Thickness(16, 12, 16, 12) };
    }

    /// <summary>Asks before doing something; true when the named action is chosen. "OK" only tells.</summary>
    public static bool Confirm(Window? owner, string title, string message, string action)
    {
        var dialog = Dialog(owner, title);
        var chosen = false;
        var column = new StackPanel { Margin = new Thickness(22) };
        column.Children.Add(Text(title, 16, bold: true, wrap: true));
        column.Children.Add(Spaced(Text(message, 13, wrap: true), 10));
        var yes = Action(action, () => { chosen = true; dialog.Close(); }, primary: true);
        column.Children.Add(Spaced(Row(action == "OK" ? null : Action("Cancel", dialog.Close, outline: true), yes), 10));
        dialog.Content = column;
        dialog.ShowDialog();
        return chosen;
    }

    /// <summary>Asks for a line of text; null when cancelled.</summary>
    public static string? Ask(Window? owner, string title, string initial)
    {
        var dialog = Dialog(owner, title);
        string? answer = null;
        var (view, box) = Prompted("", title);
        box.Text = initial;
        var column = new StackPanel { Margin = new Thickness(22) };
        column.Children.Add(Text(title, 16, bold: true));
        column.Children.Add(Spaced(view, 12));
        column.Children.Add(Spaced(Row(Action("Cancel", dialog.Close, outline: true),
            Action("OK", () => { answer = box.Text.Trim(); dialog.Close(); }, primary: true)), 10));
        dialog.Content = column;
        dialog.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        dialog.ShowDialog();
        return answer;
    }

    private static Window Dialog(Window? owner, string title) => new()
    {
        Title = Localizer.Translate(title), Width = 420, SizeToContent = SizeToContent.Height,
        ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Owner = owner,
        WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
    };

    /// <summary>Opens an address in the default browser.</summary>
    public static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>A size as people read it: 512 B, 1.5 KB, 20 MB.</summary>
    public static string Bytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double size = bytes;
        var unit = 0;
        for (; size >= 1024 && unit < units.Length - 1; unit++) size /= 1024;
        return unit == 0 ? $"{bytes} B" : $"{size:0.#} {units[unit]}";
    }
}
