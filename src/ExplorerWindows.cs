using System.Runtime.InteropServices;

namespace Torvorix;

/// <summary>
/// Which folders have a File Explorer window open, read from Explorer itself.
/// It keeps no history: only what's on screen right now counts.
/// </summary>
internal static class ExplorerWindows
{
    /// <summary>
    /// One lock covers the cache and the read, so two callers inside the two-second window share a
    /// single Explorer query.
    /// </summary>
    private static readonly object gate = new();
    private static DateTime readAt = DateTime.MinValue;
    private static string[] folders = [];

    public static string[] OpenFolders()
    {
        lock (gate)
        {
            // A connection can commit a few times in quick succession; don't
            // ask Explorer about every one.
            if (DateTime.UtcNow - readAt < TimeSpan.FromSeconds(2)) return folders;

            // Filled on the worker thread and only copied into the cache after Join succeeds, so a
            // timed-out read never replaces the last good list.
            var found = new List<string>();

            // Explorer's automation has to run on a single-threaded apartment
            // thread, and ours isn't one - so do it on one of those.
            var thread = new Thread(() =>
            {
                object? shell = null;
                try
                {
                    var type = Type.GetTypeFromProgID("Shell.Application");
                    if (type is null) return;
                    shell = Activator.CreateInstance(type)!;
                    dynamic windows = ((dynamic)shell).Windows();

                    foreach (object entry in windows)
                    {
                        try
                        {
                            dynamic window = entry;
                            string location = window.LocationURL;    // e.g. file:///C:/Users/...
                            // Windows showing non-file locations (Control Panel, search results)
                            // have no local path, so they're skipped.
                            if (!location.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) continue;
                            found.Add(new Uri(location).LocalPath);
                        }
                        catch (Exception) { /* an Explorer window can close while we're looking at it */ }
                    }
                }
                catch (Exception error) { AppPaths.Debug("explorer windows: " + error.Message); }
                finally { if (shell is not null) Marshal.FinalReleaseComObject(shell); }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            // If Explorer hangs past five seconds the previous list is kept, but readAt still
            // advances, so the next two seconds reuse it too.
            if (thread.Join(TimeSpan.FromSeconds(5)))
                folders = found.ToArray();

            readAt = DateTime.UtcNow;
            return folders;
        }
    }
}
