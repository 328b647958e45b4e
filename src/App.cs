/*
 * Runs one tray-resident instance per profile. A named mutex decides which launch owns the app; a
 * later launch either hands its shell action to the owner or signals the owner's show event, then
 * exits. The owning launch starts the engine and turns each saved connection into a Drive: mounted
 * ones are started, the rest are only listed. It then polls events every five seconds and does
 * housekeeping hourly. The drives list is the shared state, and methods that change it or a
 * connection raise DrivesChanged, directly or through SaveConnections.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace Torvorix;

public partial class App : Application
{
    private readonly List<Drive> drives = [];
    // Saved connections that failed to open at launch: never listed, but still saved, so they are
    // tried again at the next launch.
    private readonly List<Connection> unopened = [];
    /// <summary>
    /// Profile is appended so each profile gets its own mutex and show event. The Local\ prefix
    /// scopes both to the current session.
    /// </summary>
    private static readonly string InstanceName = @"Local\Torvorix.Windows" + AppPaths.Profile;

    // 15700: the process is not packaged.
    private const int NoPackage = 15700;

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentPackageFullName", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int length, StringBuilder? name);
    private static bool DetectPackage()
    {
        int length = 0;
        // With a zero length and no buffer the call only reports a status, and any status other
        // than NoPackage counts as packaged.
        return GetCurrentPackageFullName(ref length, null) != NoPackage;
    }

    /// <summary>
    /// Worked out once, when the type is first used.
    /// </summary>
    public static bool IsPackaged { get; } = DetectPackage();
    public static string Version { get; } = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    private Mutex? instance;
    private EventWaitHandle? showRequest;
    private WinForms.NotifyIcon? tray;
    private MainWindow? window;
    private TrayPanel? panel;
    /// <summary>
    /// Handles --uninstall. A failure on one connection is logged and the loop goes on, so the
    /// shell menu and thumbnail handler are still removed. Sign-in start is switched off only for
    /// the profile whose name is empty.
    /// </summary>
    private static void Uninstall()
    {
        Native.ExposePlaceholders();
        foreach (var connection in AppPaths.Load())
        {
            try
            {
                new Drive(connection).Uninstall();
            }
            catch (Exception error) // cloud file operations can throw several types
            {
                AppPaths.Write($"uninstall {connection.Id}: {error.Message}");
            }
        }

        ShareActions.RemoveMenu();
        Thumbnails.Remove();

        if (AppPaths.Profile == "")
        {
            Settings.OpenAtSignIn = false;
        }
    }

    public static App Current => (App)Application.Current;

    public IReadOnlyList<Drive> Drives => drives;

    public WinForms.NotifyIcon? Tray => tray;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Checked before the mutex is taken, so it runs even while another instance is running.
        if (e.Args.Contains("--uninstall"))
        {
            Uninstall();
            Shutdown();
            return;
        }

        // --action <id> <item> from a shell verb
        var action = Array.IndexOf(e.Args, "--action");
        (string? Id, string? Item) open = action >= 0 && action + 2 < e.Args.Length
            ? (e.Args[action + 1], e.Args[action + 2])
            : default;

        // With initiallyOwned true, first is true only for the launch that created the mutex. The
        // field holds the mutex for the life of the process.
        instance = new Mutex(true, InstanceName, out bool first);

        // Even an invocation that appears idle (no action) wakes the running
        // app -- launching it again must bring up the manager.
        showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, InstanceName + ".Show");
        if (!first)
        {
            // open takes the two arguments after --action, so ["--action", "r1", "a.txt"] gives
            // ("r1", "a.txt"). If --action is among the last two arguments, both stay null. The
            // show event is set when there is no action or sending it fails.
            if (open.Id is null || !ShareActions.SendToRunningApp(open.Id, open.Item))
            {
                showRequest.Set();
            }

            Shutdown();
            return;
        }

        // Waits on a pool thread and wakes on every Set, since executeOnlyOnce is false. ShowMain
        // is then marshalled onto the UI thread.
        ThreadPool.RegisterWaitForSingleObject(showRequest, (_, _) =>
            Dispatcher.Invoke(() => ShowMain()), null, Timeout.Infinite, false);

        // Logs and swallows UI-thread exceptions, so the tray app keeps running.
        DispatcherUnhandledException += (_, error) =>
        {
            AppPaths.Write($"unexpected error: {error.Exception}");
            error.Handled = true;
        };

        // Runs on the UI thread. It reapplies engine limits and, for mounted drives only, the
        // sidebar entry and drive letter.
        Licence.Changed += () => Dispatcher.Invoke(() =>
        {
            Engine.ApplyLimits();
            foreach (var drive in drives.Where(d => d.Connection.Mounted))
            {
                drive.ApplySidebar();
                drive.MapLetter();
            }

            DrivesChanged?.Invoke();
        });

        tray = new WinForms.NotifyIcon
        {
            Icon = Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Text = "Torvorix",
            Visible = true,
        };
        // A release of either mouse button toggles the panel.
        tray.MouseUp += (_, _) => TogglePanel();

        Native.ExposePlaceholders();
        Thumbnails.Start();

        await Engine.Start();

        // If one connection throws, it goes to unopened and the loop carries on with the rest.
        foreach (var connection in AppPaths.Load())
        {
            try
            {
                if (connection.Mounted)
                {
                    await Open(connection);
                }
                else
                {
                    Listed(connection);
                }
            }
            catch (Exception error) // not worth dying over one remote
            {
                unopened.Add(connection);
                AppPaths.Write($"could not open {connection.Id}: {error.Message}");
            }
        }

        // Share requests from later launches are gathered on the UI thread. The menu is registered
        // now and again each time the drive set changes.
        ShareActions.Listen((id, item) => Dispatcher.Invoke(() => ShareActions.Gather(id, item, tray)));
        ShareActions.RegisterMenu(drives);
        DrivesChanged += () => ShareActions.RegisterMenu(drives);
        // An action from the command line is gathered instead of showing the window. --background
        // and -Embedding start hidden.
        if (open.Id is not null)
        {
            ShareActions.Gather(open.Id, open.Item, tray);
        }
        else if (!e.Args.Contains("--background") && !e.Args.Contains("-Embedding"))
        {
            ShowMain();
        }

        if (e.Args.Contains("--panel"))
        {
            // Waits before showing the panel, so the tray icon is in place to anchor it.
            await Task.Delay(TimeSpan.FromSeconds(8));
            TogglePanel();
        }

        var events = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // The spread makes a fresh copy, so S3Events gets a snapshot rather than the live list.
        events.Tick += (_, _) => S3Events.Update([.. drives]);
        events.Start();

        var housekeeping = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        housekeeping.Tick += (_, _) => Housekeeping();
        housekeeping.Start();
        // Runs at startup as well as hourly.
        Housekeeping();
    }

    void Housekeeping()
    {
        Licence.CheckIn();
        // Packaged installs skip the in-app update check.
        if (Settings.Shared.CheckForUpdates && !IsPackaged)
        {
            Updates.CheckQuietly();
        }
    }

    private void TogglePanel()
    {
        panel ??= new TrayPanel();
        panel.Toggle();
    }

    // Downloads the release, starts its installer and exits this build.
    // Progress reports across the download only; after Exit the installer does
    // the work.
    public async Task InstallUpdate(Updates.Release release, Action<string?> progress)
    {
        var installer = await Updates.Download(release, progress);
        progress(Localizer.Translate("Installing…"));
        // After Exit, a moment for the files to close before the installer
        // replaces them; quoted, since the user name may contain spaces.
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c ping -n 4 127.0.0.1 >nul & \"{installer}\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
            CreateNoWindow = true,
            UseShellExecute = false,
        });
        // ping -n 4 sends pings a second apart, which gives the installer about three seconds of
        // delay while Quit lets this process exit.
        Quit();
    }

    // Exits and starts again, for a change only new processes see
    public void Restart()
    {
        // A packaged app is relaunched by the bare name, an unpackaged one by its quoted path. The
        // empty quoted title stops start from reading the path as a window title, and ping -n 3
        // delays the relaunch by about two seconds.
        var command = IsPackaged ? "torvorix.exe" : $"\"{Environment.ProcessPath}\"";
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c ping -n 3 127.0.0.1 >nul & start \"\" {command}",
            CreateNoWindow = true,
            UseShellExecute = false,
        });
        Quit();
    }

    public void Quit()
    {
        // Drives are stopped before the engine. Hiding the icon keeps it from lingering in the
        // tray after exit.
        foreach (var drive in drives)
        {
            drive.Stop();
        }

        Engine.Stop();
        if (tray is not null)
        {
            tray.Visible = false;
        }

        Shutdown();
    }

    private Drive Listed(Connection connection)
    {
        // Added without being started.
        var drive = new Drive(connection);
        drives.Add(drive);
        DrivesChanged?.Invoke();
        return drive;
    }

    public async Task<Drive> Open(Connection connection)
    {
        // The drive joins the list only after Start returns. So a throwing Start leaves drives
        // unchanged, and OnStartup can put the connection in unopened.
        var drive = new Drive(connection);
        await drive.Start();
        drives.Add(drive);
        DrivesChanged?.Invoke();
        drive.Check();

        return drive;
    }

    public void SaveConnections()
    {
        // Listed connections are followed by unopened ones, so connections that failed at launch
        // survive every save.
        AppPaths.Save(drives.Select(d => d.Connection).Concat(unopened));
        DrivesChanged?.Invoke();
    }

    public async Task Remove(Drive drive)
    {
        // The list is saved before the engine's config is deleted, so the removal stays saved even
        // if that last call throws.
        await S3Events.Remove(drive.Connection);
        drive.Remove();
        drives.Remove(drive);
        SaveConnections();
        await Engine.Call("config/delete", new { name = drive.Connection.Id });
    }

    public async Task SetMounted(Drive drive, bool mounted)
    {
        // Unmounting hides the drive but keeps it in the list and in the saved file.
        drive.Connection.Mounted = mounted;
        if (mounted)
        {
            await drive.Start();
            await drive.Check();
        }
        else
        {
            drive.Hide();
        }

        SaveConnections();
    }

    public void SetDriveLetter(Drive drive, string? letter)
    {
        // RemoveLetter runs while the connection still holds the old letter, and MapLetter runs
        // after the new one is stored.
        drive.RemoveLetter();
        drive.Connection.DriveLetter = letter;
        drive.MapLetter();
        SaveConnections();
    }

    public async Task Rename(Drive drive, string name)
    {
        drive.Connection.DisplayName = name;
        // Only mounted drives re-register and remap under the new name; an unmounted drive just
        // saves it.
        if (drive.Connection.Mounted)
        {
            await drive.Register();
            drive.MapLetter();
        }

        SaveConnections();
    }

    // Restarts every mounted drive.
    public async Task Repair()
    {
        foreach (var drive in drives.Where(d => d.Connection.Mounted))
        {
            // Drives restart one at a time, each awaited before the next.
            drive.Stop();
            await drive.Start();
        }
    }

    public event Action? DrivesChanged;

    public void ShowMain(Drive? select = null, bool adding = false)
    {
        // One MainWindow is created and reused. Selecting a drive or adding one first switches to
        // the connections view.
        window ??= new MainWindow();
        window.Show();
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Activate();
        if (select is not null || adding)
        {
            window.ShowConnections();
        }

        if (select is not null)
        {
            window.Select(select);
        }

        if (adding)
        {
            window.Add();
        }
    }

    public void ShowTransfers()
    {
        ShowMain();
        // ShowMain has just set window, so it is not null here.
        window!.ShowTransfers();
    }

    public void ShowSettings(int tab = Settings.General)
    {
        ShowMain();
        window!.ShowSettings(tab);
    }

    /// <summary>
    /// Unlike the main window, these open a new instance on every call.
    /// </summary>
    public void ShowBrowser(Drive drive) => new BrowserWindow(drive).Show();
    public void ShowImport(ImportSource source) => new ImportWindow(source).Show();
    public void ShowAbout() => new AboutWindow().Show();
}
