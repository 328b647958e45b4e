using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace Torvorix;

// Opened remote files, uploaded again whenever their local copy changes.
public static class EditedFiles
{
    /// <summary>
    /// Saved and Seen are local write times in UTC; Remote is compared as text to the server
    /// modtime.
    /// </summary>
    private sealed class OpenedFile
    {
        public required string Local;
        public required Drive Drive;
        public required string Path;
        public DateTime Saved;      // last write already uploaded or on the server
        public DateTime Seen;
        public string? Remote;      // modtime of the server object as of last looking there
    }

    private static readonly List<OpenedFile> Files = [];
    private static DispatcherTimer? polling;

    public static event Action<string?>? Saving; // wording of the saving, or null when done
    public static event Action? Saved;

    public static void Watch(string local, Drive drive, string path, string remote)
    {
        // The write time at opening counts as already uploaded, so only later edits are sent.
        var written = File.GetLastWriteTimeUtc(local);
        Files.Add(new OpenedFile { Local = local, Drive = drive, Path = path, Saved = written, Seen = written, Remote = remote });
        if (polling is not null)
        {
            return;
        }

        // Trailing writes are skipped until the file has been still for one
        // full interval.
        polling = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        polling.Tick += async (_, _) => await Poll();
        polling.Start();
    }

    private static async Task Poll()
    {
        // Iterates a copy, as Save awaits and the list may grow meanwhile.
        foreach (var file in Files.ToList())
        {
            if (!File.Exists(file.Local))
            {
                continue;
            }

            var written = File.GetLastWriteTimeUtc(file.Local);
            if (written == file.Saved)
            {
                continue;
            }

            // A new write time is only noted; the upload waits until a later tick finds it
            // unchanged, so a save in progress is not sent half-written.
            if (written != file.Seen)
            {
                file.Seen = written;
                continue;
            }

            await Save(file, written);
        }
    }

    private static async Task Save(OpenedFile file, DateTime written)
    {
        var name = Path.GetFileName(file.Local);
        // Set before upload so the same write is not sent again by a tick that fires during the
        // await, or after a declined replace or a failure.
        file.Saved = written;
        Saving?.Invoke(Localizer.Translate("Saving {0}…", name));
        try
        {
            // The server's version moved since this file was opened: asked
            // rather than written over.
            var current = await BrowserWindow.ModTime(file.Drive, file.Path);
            var window = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                         ?? Application.Current.Windows.OfType<BrowserWindow>().FirstOrDefault();
            // With no window to ask in, a server-side change is overwritten without asking.
            if (current != file.Remote && window is not null &&
                !UiHelpers.Confirm(window, Localizer.Translate("{0} changed on the server", name),
                    "It was changed after you opened it. Replacing it overwrites that change, and this can't be undone.", "Replace"))
            {
                return;
            }

            await BrowserWindow.Upload(file.Drive, file.Local, file.Path);
            // The server's new modtime becomes the baseline, so the next save asks only if someone
            // else changes it again.
            file.Remote = await BrowserWindow.ModTime(file.Drive, file.Path);
            Saved?.Invoke();
        }
        catch (Exception error) // retried on the next write
        {
            AppPaths.Write($"could not save {file.Path}: {error.Message}");
            if (Application.Current.Windows.OfType<BrowserWindow>().FirstOrDefault() is { } w)
            {
                UiHelpers.Confirm(w, Localizer.Translate("Couldn't save {0} to the server", name), Localizer.Translate("{0}\n\nSave the file again to retry.", error.Message), "OK");
            }
        }
        finally
        {
            Saving?.Invoke(null);
        }
    }
}
