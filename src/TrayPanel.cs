using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Orientation = System.Windows.Controls.Orientation;

namespace Torvorix;

public sealed class TrayPanel : Window
{
	private static App App => App.Current;

	private readonly StackPanel root = new();
	private DateTime hiddenAt;
	private string? expanded;   // which row's buttons are showing — one open at a time
	private string query = "";  // the drives list's, kept across rebuilds of the panel

	public TrayPanel()
	{
		Title = "Torvorix panel";
		Width = 340;
		SizeToContent = SizeToContent.Height;
		WindowStyle = WindowStyle.None;
		ResizeMode = ResizeMode.NoResize;
		ShowInTaskbar = false;
		Topmost = true;
		Content = root;

		Deactivated += (_, _) =>
		{
			Hide();
			// Records the hide time for Toggle's 250 ms check, so the click that caused the hide
			// is not taken as a request to reopen.
			hiddenAt = DateTime.UtcNow;
		};

		// With SizeToContent.Height the window grows and shrinks as rows expand or the search
		// filters. Re-placing on every size change keeps the bottom edge pinned 12 px above the
		// work area.
		SizeChanged += (_, _) => Place();
	}

	public void Toggle()
	{
		// A click on the tray icon first deactivates the panel, which hides it, and then calls
		// Toggle. Without the 250 ms grace after hiding, that same click would reopen the panel at
		// once, so it could never be closed from the icon.
		if (IsVisible || (DateTime.UtcNow - hiddenAt).TotalMilliseconds < 250) { Hide(); return; }
		Build();
		Show();
		// Placed after Show because ActualWidth and ActualHeight are not laid out before then. The
		// SizeChanged handler corrects the position once layout settles.
		Place();
		Activate();
	}

	private void Place()
	{
		var work = SystemParameters.WorkArea;
		// The window sits 12 px in from the right and bottom of the work area, so it clears the
		// taskbar wherever it is docked.
		Left = work.Right - ActualWidth - 12;
		Top = work.Bottom - ActualHeight - 12;
	}

	private Button Item(string title, Action click)
	{
		var button = new Button
		{
			Content = UiHelpers.Text(title),
			HorizontalContentAlignment = HorizontalAlignment.Left,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0),
			Padding = new Thickness(10, 6, 10, 6),
		};
		AutomationProperties.SetName(button, Localizer.Translate(title));
		// The panel hides before the action runs, so a window the action opens is not left under
		// this topmost panel.
		button.Click += (_, _) => { Hide(); click(); };
		return button;
	}

	private void Build()
	{
		root.Children.Clear();

		var available = Updates.Available;
		if (available is not null)
		{
			root.Children.Add(new StackPanel
			{
				Margin = new Thickness(6),
				Children = { Item(Localizer.Translate("Torvorix {0} is available", available.Version), () => App.ShowSettings(Settings.General)) },
			});
			root.Children.Add(UiHelpers.Divider());
		}

		// One line about them, not one button per connection — the window says whether anything is wrong.
		var drives = App.Drives;
		// When unlicensed, the status summary is replaced by a link to the features page, so the
		// panel does not simply disappear.
		if (drives.Count > 0 && Licence.Licensed)
		{
			var broken = drives.Count(d => d.Problem is not null);
			// A single count uses its own fixed sentence. "Checking" shows only when no drive has
			// a problem and some mounted drive is still being checked.
			var summary = broken > 0
				? broken == 1 ? "1 connection needs attention" : Localizer.Translate("{0} connections need attention", broken)
				: drives.Any(d => d.Checking && d.Connection.Mounted) ? "Checking connections…" : "All connections ready";
			root.Children.Add(new StackPanel
			{
				Margin = new Thickness(6),
				Children = { Item(summary, () => App.ShowMain()) },
			});
			root.Children.Add(UiHelpers.Divider());
		}
		else if (drives.Count > 0)
		{
			// The page still exists — the alternative is opening the window wondering where the
			// panel went.
			root.Children.Add(new StackPanel
			{
				Margin = new Thickness(6),
				Children = { Item("Keep your connections in File Explorer's sidebar", () => App.ShowSettings(Settings.Features)) },
			});
			root.Children.Add(UiHelpers.Divider());
		}

		// The search box is always there — not hidden behind a "more than N" threshold. Below
		// six connections an empty box is still the reliable way to find one you had forgotten
		// the name of.
		if (drives.Count == 0)
		{
			// Not an apology and not exclamation marks — somewhere to be, and the words a Windows
			// folder would give.
			root.Children.Add(new StackPanel
			{
				Margin = new Thickness(16),
				Children =
				{
					UiHelpers.Text("No connections yet", 13, bold: true),
					UiHelpers.Spaced(UiHelpers.Text("Add a server or cloud service and it appears in File Explorer's sidebar.", 12, muted: true, wrap: true), 4),
				},
			});
		}
		else
		{
			var (search, box) = UiHelpers.Prompted("Search", "Search");
			search.Margin = new Thickness(10, 10, 10, 0);

			var rows = new StackPanel { Margin = new Thickness(6) };
			void Fill()
			{
				rows.Children.Clear();
				// An empty query shows every connection. Matching is a case-insensitive substring
				// of the display name.
				foreach (var drive in drives.Where(d => query == "" || d.Connection.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)))
					rows.Children.Add(ConnectionRow(drive));
			}
			// Text is restored before the handler is attached, so this assignment does not trigger
			// a Fill. The query survives rebuilds, such as those after Connect, Disconnect or
			// switching rows.
			box.Text = query;
			box.TextChanged += (_, _) => { query = box.Text; Fill(); };
			Fill();
			root.Children.Add(search);
			root.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
		}

		root.Children.Add(UiHelpers.Divider());
		root.Children.Add(new StackPanel
		{
			Margin = new Thickness(6),
			Children = { Item("Add Connection…", () => App.ShowMain(adding: true)) },
		});

		// This relies on the panel added just above being the last child. Anything added to root
		// in between would put the import items in the wrong place.
		var import = (StackPanel)root.Children[^1];
		foreach (var source in ImportSources.Available)
			import.Children.Add(Item(Localizer.Translate("Import from {0}…", source.Name), () => App.ShowImport(source)));
		import.Children.Add(Item("Manage Connections…", () => App.ShowMain()));
		import.Children.Add(Item("Transfers", App.ShowTransfers));

		root.Children.Add(UiHelpers.Divider());
		root.Children.Add(new StackPanel
		{
			Margin = new Thickness(6),
			Children =
			{
				Item("About Torvorix", App.ShowAbout),
				Item("Help", () => UiHelpers.Open(Licence.Site + "/help")),
				Item("Settings…", () => App.ShowSettings(Settings.General)),
				Item("Quit Torvorix", App.Quit),
			},
		});

		// The Microsoft Store owns updates — offering another would just send people to download
		// over the top of their own update.
		if (!App.IsPackaged)
		{
			// The last child here is the About/Help/Settings/Quit panel. Index 1 places Check for
			// Updates directly after About.
			var actions = (StackPanel)root.Children[^1];
			actions.Children.Insert(1, Item("Check for Updates…", () => App.ShowSettings(Settings.General)));
		}
	}

	private UIElement ConnectionRow(Drive drive)
	{
		var preset = Catalog.Find(drive.Connection.PresetId);

		var icon = Icons.Make(preset, 26);
		icon.Margin = new Thickness(0, 0, 10, 0);

		var labels = new DockPanel();
		var caption = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Children =
			{
				UiHelpers.Dot(UiHelpers.DotColour(drive)),
				UiHelpers.Text(drive.StateLabel, 11.5, muted: true),
			},
		};
		labels.Children.Add(icon);
		labels.Children.Add(new StackPanel
		{
			Children =
			{
				UiHelpers.Text(drive.Connection.DisplayName),
				caption,
			},
		});

		var name = new Button
		{
			Content = labels,
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0),
			Padding = new Thickness(8, 5, 8, 5),
		};
		AutomationProperties.SetName(name, drive.Connection.DisplayName);
		name.ToolTip = Localizer.Translate(drive.Connection.Mounted ? "Open in File Explorer" : "Browse Files");
		name.Click += (_, _) =>
		{
			Hide();
			if (drive.Connection.Mounted) drive.ShowInExplorer();
			else App.ShowBrowser(drive);
		};

		// Read once at build time to set the starting angle, scale and opacity with no animation.
		// Labelled and Tint read expanded live instead, because it changes after the build.
		var open = expanded == drive.Connection.Id;
		TextBlock chevron;
		Button more = new()
		{
			Content = chevron = new TextBlock
			{
				Text = "\uE76C", // ChevronRight
				FontFamily = UiHelpers.IconFont,
				FontSize = 12,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
				RenderTransformOrigin = new Point(0.5, 0.5),
				RenderTransform = new RotateTransform(open ? 90 : 0),
			},
			Width = 32,
			Background = Brushes.Transparent,
			BorderThickness = new Thickness(0),
			VerticalAlignment = VerticalAlignment.Stretch,
		};
		Border card;
		void Labelled()
		{
			// The tooltip says the same as the accessible name.
			more.ToolTip = Localizer.Translate(expanded == drive.Connection.Id ? "Hide options" : "Show options");
			AutomationProperties.SetName(more, (string)more.ToolTip);
		}
		void Tint()
		{
			// SecondaryBrush rather than TertiaryBrush, which reads as nothing against a card.
			card.SetResourceReference(Border.BackgroundProperty,
				expanded == drive.Connection.Id ? "SubtleFillColorSecondaryBrush" : "SubtleFillColorTransparentBrush");
		}
		Labelled();

		var header = new DockPanel();
		DockPanel.SetDock(more, Dock.Right);
		header.Children.Add(more);
		header.Children.Add(name);

		// What this connection can do, hidden until it is opened — a row of six tiles under
		// every connection made the panel four times too tall for what it offers.
		var tray = Actions(drive);
		tray.Margin = new Thickness(8, 2, 8, 8);
		// LayoutTransform rather than RenderTransform, so a ScaleY of 0 also takes away the tray's
		// height in layout and the window shrinks to fit.
		var reveal = new ScaleTransform(1, open ? 1 : 0);
		tray.LayoutTransform = reveal;
		tray.Opacity = open ? 1 : 0;

		card = new Border
		{
			CornerRadius = new CornerRadius(6),
			Child = new StackPanel { Children = { header, tray } },
		};
		Tint();

		// It reveals itself rather than appearing — instant read as a jump to people who felt
		// motion was broken. SizeChanged keeps the panel docked to the corner as it grows.
		more.Click += (_, _) =>
		{
			// If a different row is open, its animated transforms live in that row's closures and
			// cannot be reached from here. Rebuilding is the way to close it, and the rebuilt row
			// reads open from expanded without animating.
			var show = expanded != drive.Connection.Id;
			if (show && expanded is not null)
			{
				// Another row is already open, so the panel is rebuilt with only this one open.
				expanded = drive.Connection.Id;
				Build();
				return;
			}
			expanded = show ? drive.Connection.Id : null;
			var timing = new Duration(TimeSpan.FromMilliseconds(200));
			var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
			// These animations keep holding their final values. That is fine because every Build
			// makes new transforms rather than reusing these ones.
			reveal.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(show ? 1 : 0, timing) { EasingFunction = ease });
			tray.BeginAnimation(OpacityProperty, new DoubleAnimation(show ? 1 : 0, timing));
			chevron.RenderTransform.BeginAnimation(RotateTransform.AngleProperty,
				new DoubleAnimation(show ? 90 : 0, timing) { EasingFunction = ease });
			Tint();
			Labelled();
		};
		return card;
	}

	private FrameworkElement Actions(Drive drive)
	{
		// A single row gives equal-width tiles. There are five when mounted and three otherwise,
		// and titles trim with an ellipsis when they are too wide.
		var row = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1 };

		void Tile(string glyph, string title, string tip, Action click)
		{
			var button = new Button
			{
				Content = new StackPanel
				{
					Children =
					{
						new TextBlock { Text = glyph, FontFamily = UiHelpers.IconFont, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) },
						new TextBlock { Text = Localizer.Translate(title), FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis },
					},
				},
				Padding = new Thickness(2, 8, 2, 8),
				Margin = new Thickness(3, 0, 3, 0),
				HorizontalContentAlignment = HorizontalAlignment.Center,
				ToolTip = Localizer.Translate(tip),
			};
			AutomationProperties.SetName(button, Localizer.Translate(tip));
			button.Click += (_, _) => click();
			row.Children.Add(button);
		}

		// Verbs first, and only the ones the connection's state makes possible.
		if (drive.Connection.Mounted)
		{
			Tile("\uE838", "Open", "Open in File Explorer", () => { Hide(); drive.ShowInExplorer(); });
			Tile("\uE8FD", "Browse", "Browse Files", () => { Hide(); App.ShowBrowser(drive); });
			Tile("\uE72C", "Refresh", "Refresh from Server", () => drive.Refresh());
			// Spelled out where it is obvious, so it does not sound like a way to remove the
			// connection.
			Tile("\uE8CD", "Disconnect", "Takes the folder out of File Explorer and stops checking the server. The connection and downloaded files are kept.", () => { App.SetMounted(drive, false); expanded = null; Build(); });
		}
		else
		{
			Tile("\uE8FD", "Browse", "Browse Files", () => { Hide(); App.ShowBrowser(drive); });
			Tile("\uE8CE", "Connect", "Puts the folder back in File Explorer.", () => { App.SetMounted(drive, true); expanded = null; Build(); });
		}

		Tile("\uE713", "Settings", "Settings…", () => { Hide(); App.ShowMain(drive); });

		return row;
	}
}
