/*
 * Shows the connections an import source finds, one checkbox row per candidate, and imports the
 * checked ones in turn. The constructor loads the candidates once and builds each row through
 * Build, which records it in rows. Validate then works out from rows and the working flag whether
 * Import is enabled, and whether the left button reads Cancel or Done. Run snapshots the ready
 * rows, awaits Add for each, and marks successes Imported so a later run skips them. Add creates
 * the remote through the engine, checks it by listing its root, and deletes the remote again if
 * any step fails.
 */
using System.Windows;
using System.Windows.Controls;

namespace Torvorix;

/// <summary>
/// Imports connections found by another app, asking only for the passwords
/// that are missing.
/// </summary>
public sealed class ImportWindow : Window
{
    private readonly ImportSource source;
    private readonly Button import, close;
    private readonly List<Row> rows = new();
    /// <summary>
    /// True while Run is looping, so Validate keeps Import disabled and a second click can't start
    /// an overlapping run.
    /// </summary>
    private bool working;

    private static App App => Torvorix.App.Current;

    public ImportWindow(ImportSource source)
    {
        this.source = source;
        Title = Localizer.Translate("Import from {0}", source.Name);
        Width = 560;
        Height = 560;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var found = source.Load(source.Location);

        var list = new StackPanel();
        // What's already here starts unchecked.
        var existing = App.Drives.Select(d => d.Connection.DisplayName).ToHashSet();
        foreach (var candidate in found) list.Children.Add(Build(candidate, existing));

        var header = UiHelpers.Text(Localizer.Translate("Import from {0}", source.Name), 20, bold: true);
        // The note has text only for duck sources, or when some candidate has a secret field whose
        // saved value is empty; otherwise the empty text makes the check below leave the note out.
        var note = UiHelpers.Text(source.IsDuck
            ? "Passwords stay in Windows Credential Manager, where Torvorix can't read them, so enter each one here. You only do this once."
            : found.Any(c => c.SecretName != null && c.Secret == "") ? "Enter any passwords that weren't saved." : "",
            13, muted: true, wrap: true);

        var top = new StackPanel { Margin = new Thickness(22, 22, 22, 12) };
        top.Children.Add(header);
        if (note.Text != "") top.Children.Add(UiHelpers.Spaced(note, 6));
        if (found.Count == 0)
            top.Children.Add(UiHelpers.Spaced(UiHelpers.Text("No connections found there.", 13, muted: true), 6));

        close = UiHelpers.Action("Cancel", Close, outline: true);
        import = UiHelpers.Action("Import", () => _ = Run());
        import.Visibility = found.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        var foot = UiHelpers.Row(close, import);
        var content = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        content.Children.Add(top);
        content.Children.Add(foot);
        // Added last so the DockPanel's last child fills the space between the header and the
        // footer.
        content.Children.Add(new ScrollViewer
        {
            Content = list, Padding = new Thickness(22, 0, 22, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });

        Content = content;
        // Runs once, after every row exists, so Import starts enabled only if some row is already
        // ready.
        Validate();
    }

    private UIElement Build(ImportCandidate candidate, HashSet<string> existing)
    {
        var importable = candidate.PresetId != null;
        // Candidates without a preset can't be imported, so their box is disabled and unchecked.
        var choice = new CheckBox { IsEnabled = importable, IsChecked = importable && !existing.Contains(candidate.Name), VerticalAlignment = VerticalAlignment.Top };
        System.Windows.Automation.AutomationProperties.SetName(choice, candidate.Name);
        choice.Click += (_, _) => Validate();

        var detail = new StackPanel();
        detail.Children.Add(UiHelpers.Text(candidate.Name, 13, bold: true));
        detail.Children.Add(UiHelpers.Text(candidate.Summary, 12, muted: true));

        var row = new Row { Candidate = candidate, Choice = choice, Result = UiHelpers.Text("", 12, muted: true, wrap: true) };
        if (!importable)
        {
            detail.Children.Add(UiHelpers.Text("Set this one up with Add Connection.", 12, muted: true));
        }
        else if (candidate.SecretName != null)
        {
            // Pre-filled with any saved secret; while the box is empty, the row stays out of
            // Ready.
            var password = new PasswordBox { Password = candidate.Secret };
            System.Windows.Automation.AutomationProperties.SetName(password, Localizer.Translate("{0} for {1}", candidate.SecretLabel, candidate.Name));
            password.PasswordChanged += (_, _) => Validate();
            row.Secret = password;
            detail.Children.Add(UiHelpers.Spaced(password, 6));
        }
        detail.Children.Add(row.Result);
        // Rows keep the order the candidates were found in, which is also the order Run imports
        // them.
        rows.Add(row);

        var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(choice);
        panel.Children.Add(detail);
        return panel;
    }

    private sealed class Row
    {
        public required ImportCandidate Candidate;
        public required CheckBox Choice;
        public PasswordBox? Secret;
        public required TextBlock Result;
        public bool Imported;
    }

    /// <summary>
    /// A row is ready when it is checked, not yet imported, and either needs no secret or has a
    /// non-empty one typed.
    /// </summary>
    private IEnumerable<Row> Ready =>
        rows.Where(r => r.Choice.IsChecked == true && !r.Imported
            && (r.Candidate.SecretName == null || r.Secret?.Password != ""));

    private void Validate()
    {
        import.IsEnabled = !working && Ready.Any();
        // Once any row has imported, closing no longer throws work away, hence Done.
        close.Content = Localizer.Translate(rows.Any(r => r.Imported) ? "Done" : "Cancel");
    }

    private async Task Run()
    {
        working = true;
        Validate();
        // ToList fixes the set of rows before the first await, so ticking boxes during the run
        // doesn't change what this run imports.
        foreach (var row in Ready.ToList())
        {
            row.Result.Text = Localizer.Translate("Connecting…");
            try
            {
                await Add(row.Candidate, row.Secret?.Password ?? "");
                row.Imported = true;
                row.Result.Text = Localizer.Translate("Imported");
                // Disabling the box and hiding the password stop an imported row from being
                // edited; Imported also drops it from Ready.
                row.Choice.IsEnabled = false;
                if (row.Secret != null) row.Secret.Visibility = Visibility.Collapsed;
            }
            catch (Exception e)
            {
                // The failure is logged and shown under its row, and the loop moves on to the next
                // row.
                AppPaths.Write($"import {row.Candidate.Summary}: {e.Message}");
                row.Result.Text = e.Message;
            }
        }
        working = false;
        Validate();
    }

    /// <summary>Create the remote and take the same path AddConnectionWindow does for a new one.</summary>
    private static async Task Add(ImportCandidate candidate, string secret)
    {
        // Looks up the preset by id first, then falls back to the first catalog preset with the
        // same backend; if both fail, only the candidate's own parameters are sent.
        var preset = Catalog.Find(candidate.PresetId) ?? Catalog.Shared.Presets.FirstOrDefault(p => p.Backend == candidate.Backend);
        // Layers, lowest first: preset fixed values, auto values only where not already set, then
        // candidate parameters, then the secret. For example, fixed region "a" with candidate
        // region "b" gives "b".
        var parameters = new Dictionary<string, string>(preset?.Fixed ?? new());
        if (!candidate.AlreadyObscured && preset != null)
            foreach (var (name, value) in preset.AutoValues) parameters.TryAdd(name, value);
        foreach (var (name, value) in candidate.Parameters) parameters[name] = value;
        if (candidate.SecretName != null) parameters[candidate.SecretName] = secret;

        // The remote is named by a fresh identifier; the user-facing name lives in DisplayName.
        var id = Connection.NewIdentifier();
        try
        {
            // The obscure and noObscure options are set opposite to each other: a plain secret is
            // obscured by the engine, while an already obscured one is stored as given.
            await Engine.Call("config/create", new
            {
                name = id,
                type = candidate.Backend,
                parameters,
                opt = new { nonInteractive = true, obscure = !candidate.AlreadyObscured, noObscure = candidate.AlreadyObscured },
            }, timeoutSeconds: 60);
            await Engine.SetAmazonBucketRegions();

            var connection = new Connection
            {
                Id = id, DisplayName = candidate.Name, PresetId = preset?.Id ?? candidate.PresetId,
                Backend = candidate.Backend, RootPath = candidate.RootPath, CreatedAt = DateTime.UtcNow,
            };

            // List the root, so a connection that can't be reached fails here
            // instead of later.
            await Engine.Call("operations/list", new { fs = connection.Fs, remote = "", opt = new { noModTime = true, noMimeType = true } }, timeoutSeconds: 45);

            // The connection is opened and saved only after the list succeeds, so an unreachable
            // import leaves no saved connection.
            await App.Open(connection);
            App.SaveConnections();
        }
        catch (Exception)
        {
            // Every failure, including one from config/create, deletes the remote by id. An engine
            // error during that cleanup is swallowed so that the original exception is the one
            // rethrown.
            try { await Engine.Call("config/delete", new { name = id }); } catch (EngineException) { }
            throw;
        }
    }
}
