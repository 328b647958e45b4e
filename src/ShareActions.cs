using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace Torvorix;

/// <summary>
/// Actions on what the user selects in Explorer. They only work on what Torvorix has made
/// visible, because only those paths can be traced back to a connection.
/// </summary>
public static class ShareActions
{
    // Services that can make a share link for a file or folder.
    private static readonly HashSet<string> ShareLinkBackends = new()
    {
        "dropbox", "box", "onedrive", "drive", "pcloud",
        "mega", "jottacloud", "koofr", "yandex", "mailru", "seafile",
        "filefabric", "putio", "zoho", "pikpak", "premiumizeme", "hidrive", "opendrive",
    };

    // Services with a website that opens the file for those who have access.
    private static readonly Dictionary<string, string> WebApps = new()
    {
        ["dropbox"] = "Dropbox",
        ["drive"] = "Google Drive",
        ["box"] = "Box",
    };

    // Object storage: signed links that expire, and a public address per bucket.
    private static readonly HashSet<string> SignedLinkBackends = new()
    {
        "s3", "google cloud storage", "b2", "azureblob", "oracleobjectstorage",
    };

    /// <summary>Whether this service is object storage with buckets.</summary>
    public static bool IsStorage(Connection connection) => SignedLinkBackends.Contains(connection.Backend);

    // One pipe per profile.
    private static string PipeName => @"Torvorix.Windows.Actions" + AppPaths.Profile;

    /// <summary>What to offer for this service, in the order it appears in the menu.</summary>
    public static List<ShareAction> For(Connection connection)
    {
        var backend = connection.Backend;
        var actions = new List<ShareAction>();
        if (IsStorage(connection))
            actions.Add(new("publicurl", "Copy Public URL"));
        if (backend == "s3" && !connection.IsR2)
            actions.Add(new("s3url", "Copy S3 URL (s3://…)"));
        if (SignedLinkBackends.Contains(backend))
        {
            actions.Add(new("presign1h", "Copy Link That Expires in 1 Hour"));
            actions.Add(new("presign1d", "Copy Link That Expires in 1 Day"));
            actions.Add(new("presign7d", "Copy Link That Expires in 7 Days"));
        }
        else if (ShareLinkBackends.Contains(backend))
        {
            if (WebApps.TryGetValue(backend, out var service))
            {
                actions.Add(new("openweb", Localizer.Translate("Open in {0}", service)));
                actions.Add(new("weblink", "Copy Link for People with Access"));
            }
            actions.Add(new("share", "Copy Share Link (Anyone with the Link)"));
            actions.Add(new("share7d", "Copy Share Link That Expires in 7 Days"));
        }
        actions.Add(new("path", "Copy Path on Server"));
        return actions;
    }

    /// <summary>Finds the drive a path belongs to and the path within it.</summary>
    private static (Drive drive, string path)? Locate(string item)
    {
        foreach (var drive in App.Current.Drives)
        {
            var letter = drive.Connection.DriveLetter;
            // A drive without a letter is only reachable at its root folder.
            foreach (var root in letter == "" ? new[] { drive.Root } : new[] { drive.Root, letter + @":\" })
            {
                // Roots are compared both with and without a trailing backslash, so "X:" and "X:\"
                // both count as the drive itself, and the backslash added before the prefix test
                // stops "X:\a" from matching "X:\ab".
                var r = root.TrimEnd('\\');
                if (item.Equals(r, StringComparison.OrdinalIgnoreCase) ||
                    item.Equals(root, StringComparison.OrdinalIgnoreCase))
                    return (drive, "");
                if (item.StartsWith(r + @"\", StringComparison.OrdinalIgnoreCase))
                    return (drive, item[(r.Length + 1)..].Replace('\\', '/'));
            }
        }
        return null;
    }

    /// <summary>The path on the server, including what lies under the drive letter itself.</summary>
    private static string FullPath(Connection connection, string path) =>
        string.Join('/', new[] { connection.RootPath, path }.Where(p => p != ""));

    private static string Encode(string path) =>
        string.Join('/', path.Split('/').Select(Uri.EscapeDataString));

    /// <summary>
    /// A link for what’s selected. The signed ones expire after the time the action names.
    /// </summary>
    public static async Task<string> Link(string action, Drive drive, string path)
    {
        var connection = drive.Connection;
        var full = FullPath(connection, path);
        switch (action)
        {
            case "path":
                // The path on the server: /bucket/key.
                return "/" + full;
            case "publicurl":
            {
                // The first segment is the bucket and the rest is the key. An empty first segment
                // means the selection is the drive above the buckets.
                var parts = full.Split('/', 2);
                if (parts[0] == "")
                    throw new InvalidOperationException(Localizer.Translate("Select a file or folder inside a bucket."));
                var key = parts.Length > 1 ? parts[1] : "";
                var address = PublicAddress(connection.PublicUrls.GetValueOrDefault(parts[0]));
                if (address == null && connection.Backend == "b2")
                {
                    // Backblaze B2 makes the public link for the file itself.
                    var b2 = await Engine.Call("operations/publiclink", new { fs = connection.Fs, remote = path });
                    if (b2.TryGetProperty("url", out var b2Url) && b2Url.GetString() is { Length: > 0 } b2Link)
                        return b2Link;
                    throw new InvalidOperationException(Localizer.Translate("This service didn't return a link."));
                }
                // Without an address of its own, the bucket is addressed at the service's endpoint.
                address ??= await ServiceAddress(parts[0], connection)
                    ?? throw new InvalidOperationException(Localizer.Translate(
                        "Add the public address of “{0}” first: open Torvorix, select {1} and fill in Public address.",
                        parts[0], connection.DisplayName));
                // The key is escaped segment by segment so that "/" stays a separator: "a b/c"
                // becomes "a%20b/c".
                return key == "" ? address : address + "/" + Encode(key);
            }
            case "s3url":
            {
                // The S3 object address: s3://bucket/object.
                var parts = full.Split('/', 2);
                if (parts[0] == "")
                    throw new InvalidOperationException(Localizer.Translate("Select a file or folder inside a bucket."));
                return "s3://" + parts[0] + "/" + (parts.Length > 1 ? parts[1] : "");
            }
            case "weblink":
                return await WebLink(drive, path);
        }
        // Only the signed-link and "share7d" actions carry an expiry; the other actions that reach
        // here ("share") send none, so the link is created without "expire". One day is passed as
        // "24h" and seven days as "168h".
        string expire = action switch { "presign1h" => "1h", "presign1d" => "24h", "presign7d" or "share7d" => "168h", _ => "" };
        var options = new Dictionary<string, object?> { ["fs"] = connection.Fs, ["remote"] = path };
        if (expire != "") options["expire"] = expire;
        var result = await Engine.Call("operations/publiclink", options);
        if (result.TryGetProperty("url", out var url) && url.GetString() is { Length: > 0 } link)
            return link;
        throw new InvalidOperationException(Localizer.Translate("This service didn't return a link."));
    }

    /// <summary>The address of a bucket at the service's public endpoint, if it has one.</summary>
    public static async Task<string?> ServiceAddress(string bucket, Connection connection)
    {
        // R2 buckets get no service address, and the menu offers no S3 address for them.
        if (connection.IsR2)
            return null;
        switch (connection.Backend)
        {
            case "s3":
                var config = await Engine.Call("config/get", new { name = connection.Id }, timeoutSeconds: 45);
                if (ConfigValue(config, "endpoint") is { } endpoint)
                    return "https://" + endpoint.Replace("https://", "").Replace("http://", "").Trim('/') + "/" + bucket;
                return $"https://{bucket}.s3.{ConfigValue(config, "region") ?? "us-east-1"}.amazonaws.com";
            case "google cloud storage":
                return "https://storage.googleapis.com/" + bucket;
            case "azureblob":
                var azure = await Engine.Call("config/get", new { name = connection.Id }, timeoutSeconds: 45);
                if (ConfigValue(azure, "endpoint") is { } azureEndpoint)
                    return azureEndpoint.TrimEnd('/') + "/" + bucket;
                // With neither endpoint nor account, there is no address, and Link asks for one to
                // be filled in.
                return ConfigValue(azure, "account") is { } account ? "https://" + account + ".blob.core.windows.net/" + bucket : null;
            default:
                return null;
        }
    }

    internal static string? ConfigValue(JsonElement config, string key) =>
        config.TryGetProperty(key, out var v) && v.GetString() is { } s && s.Trim() != "" ? s.Trim() : null;

    /// <summary>The address typed as a Download address: https:// is added if there is no scheme.</summary>
    public static string? PublicAddress(string? typed)
    {
        var address = (typed ?? "").Trim();
        if (address == "")
            return null;
        if (!address.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            address = "https://" + address;
        // The trailing slash is removed so that "/" + key can be appended without doubling it.
        return address.TrimEnd('/');
    }

    /// <summary>
    /// The link to the file on the service's own website, for people who have access. Google Drive
    /// and Box address items by their ID rather than by their path.
    /// </summary>
    private static async Task<string> WebLink(Drive drive, string path)
    {
        var full = FullPath(drive.Connection, path);
        JsonElement? item = null;
        if (path != "")
        {
            var stat = await Engine.Call("operations/stat", new { fs = drive.Connection.Fs, remote = path }, timeoutSeconds: 45);
            if (stat.TryGetProperty("item", out var it) && it.ValueKind == JsonValueKind.Object)
                item = it;
        }
        // The drive root always counts as a folder. A path whose stat gives no item counts as a
        // file.
        var isFolder = path == "" || (item is { } i && i.TryGetProperty("IsDir", out var dir) && dir.GetBoolean());
        var id = item is { } entry && entry.TryGetProperty("ID", out var identifier) ? identifier.GetString() : null;
        string? url = drive.Connection.Backend switch
        {
            "dropbox" when isFolder => "https://www.dropbox.com/home/" + Encode(full),
            "dropbox" => "https://www.dropbox.com/home/" + Encode(full.Contains('/') ? full[..full.LastIndexOf('/')] : "")
                         + "?preview=" + Uri.EscapeDataString(full[(full.LastIndexOf('/') + 1)..]),
            "drive" when path == "" => "https://drive.google.com/drive/my-drive",
            "drive" when id != null => "https://drive.google.com/" + (isFolder ? "drive/folders" : "file/d") + "/" + id,
            "box" when path == "" => "https://app.box.com/folder/0",
            "box" when id != null => "https://app.box.com/" + (isFolder ? "folder" : "file") + "/" + id,
            _ => null,
        };
        return url ?? throw new InvalidOperationException(Localizer.Translate("This service didn't say where the file is on the web."));
    }

    /// <summary>Runs an action over what has been selected, and says what happened.</summary>
    public static async Task Run(string action, IReadOnlyList<(Drive drive, string path)> items,
        WinForms.NotifyIcon? tray)
    {
        try
        {
            if (action == "openweb")
            {
                // At most ten web pages open at once, however many items were selected.
                foreach (var (drive, path) in items.Take(10))
                    UiHelpers.Open(await WebLink(drive, path));
                return;
            }
            var lines = new List<string>();
            // One failing item stops the loop, and nothing goes to the clipboard.
            foreach (var (drive, path) in items)
                lines.Add(await Link(action, drive, path));
            System.Windows.Clipboard.SetText(string.Join("\n", lines));
            Notify(tray, lines.Count == 1 ? Localizer.Translate("Copied to the clipboard") : Localizer.Translate("{0} links copied to the clipboard", lines.Count),
                lines.Count == 1 ? lines[0] : " ");
        }
        catch (Exception e)
        {
            AppPaths.Write("link: " + e.Message);
            Notify(tray, Localizer.Translate("Couldn't create the link"), e.Message);
        }
    }

    private static void Notify(WinForms.NotifyIcon? tray, string title, string text) =>
        tray?.ShowBalloonTip(4000, title, text.Length > 200 ? text[..200] + "…" : text, WinForms.ToolTipIcon.None);

    private static string MenuKey =>
        @"Software\Classes\AllFilesystemObjects\shell\Torvorix" + AppPaths.Profile;

    // A submenu numbers its commands, so that the order doesn’t depend on how the names are sorted.
    private static string ItemsKey =>
        @"Software\Classes\AllFilesystemObjects\TorvorixMenu" + AppPaths.Profile;

    private static readonly string[] Every =
        { "openweb", "weblink", "share", "share7d", "publicurl", "s3url", "presign1h", "presign1d", "presign7d", "path" };

    /// <summary>AppliesTo: applies only to paths beneath our drives.</summary>
    private static string AppliesTo(IEnumerable<string> roots) =>
        string.Join(" OR ", roots.Select(r => "System.ItemPathDisplay:~<\"" + r.TrimEnd('\\') + "\""));

    private static IEnumerable<string> Roots(Drive drive) =>
        drive.Connection.DriveLetter == ""
            ? new[] { drive.Root }
            : new[] { drive.Root, drive.Connection.DriveLetter + @":\" };

    /// <summary>The context menu in Explorer: only for the drives Torvorix shows.</summary>
    public static void RegisterMenu(IEnumerable<Drive> drives)
    {
        var mounted = drives.Where(d => d.Connection.Mounted).ToList();
        // Both trees are cleared first so that drives that are no longer mounted lose their
        // entries; with nothing mounted, the menu stays removed.
        Registry.CurrentUser.DeleteSubKeyTree(MenuKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(ItemsKey, false);
        if (mounted.Count > 0)
        {
            var command = App.IsPackaged ? "torvorix.exe" : "\"" + Environment.ProcessPath + "\"";
            using (var key = Registry.CurrentUser.CreateSubKey(MenuKey)!)
            {
                key.SetValue("MUIVerb", "Torvorix");
                key.SetValue("Icon", App.IsPackaged ? "" : Environment.ProcessPath + ",0");
                key.SetValue("AppliesTo", AppliesTo(mounted.SelectMany(Roots)));
                key.SetValue("ExtendedSubCommandsKey", @"AllFilesystemObjects\TorvorixMenu" + AppPaths.Profile);
                // Only what at least one service supports, and each entry with the paths of the
                // drives that support it, so that no entry shows up where it can't work.
                for (var i = 0; i < Every.Length; i++)
                {
                    var id = Every[i];
                    var ownersForAction = mounted.Where(d => For(d.Connection).Any(a => a.Id == id)).ToList();
                    if (ownersForAction.Count == 0) continue;
                    // The title comes from the first drive that offers the action, because the
                    // entries in the submenu are shared by all drives.
                    var title = ownersForAction.SelectMany(d => For(d.Connection))
                        .First(a => a.Id == id).Title;
                    // The two-digit index in front of the id keeps the submenu in the order of
                    // Every: "00openweb", "01weblink", …, "09path".
                    using var item = Registry.CurrentUser.CreateSubKey($@"{ItemsKey}\shell\{i:00}{id}")!;
                    item.SetValue("MUIVerb", Localizer.Translate(title));
                    item.SetValue("AppliesTo", AppliesTo(ownersForAction.SelectMany(Roots)));
                    // With "Player", Explorer runs the command once per selected item, and each
                    // path goes through the pipe to Gather.
                    item.SetValue("MultiSelectModel", "Player");
                    using var cmd = item.CreateSubKey("command")!;
                    cmd.SetValue("", command + " --action " + id + " \"%1\"");
                }
            }
        }
        // Without this notice Explorer can keep showing the old menu.
        Native.NotifyShell();
    }

    public static void RemoveMenu()
    {
        Registry.CurrentUser.DeleteSubKeyTree(MenuKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(ItemsKey, false);
    }

    /// <summary>Passes an action on to a running instance. False if there isn't one.</summary>
    public static bool SendToRunningApp(string action, string item)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits up to 1.5 s for a running instance; a timeout means none is listening, and the
            // caller handles the action itself.
            pipe.Connect(1500);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(action + "\t" + item);
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException)
        {
            return false;
        }
    }

    /// <summary>Receives actions passed on by other instances, one per connection.</summary>
    public static async Task Listen(Action<string, string> received)
    {
        while (true)
        {
            // A new server stream is created for each connection, and up to 16 instances may wait
            // at once. Each connection carries one line: action, a tab, then the path.
            await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 16,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync();
            var reader = new StreamReader(pipe);
            var line = await reader.ReadLineAsync();
            var parts = line?.Split('\t', 2);
            // Lines with no tab are ignored. Splitting at the first tab only keeps any tab in the
            // path.
            if (parts is { Length: 2 })
                received(parts[0], parts[1]);
        }
    }

    // Actions with several paths are handled as one.
    private static readonly List<(string action, string item)> Waiting = new();

    public static void Gather(string action, string item, WinForms.NotifyIcon? tray)
    {
        Waiting.Add((action, item));
        // Only the first path of a batch starts the timer; later ones just join the list until it
        // fires, so one selection of several files gives one clipboard text.
        if (Waiting.Count > 1)
            return;
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        // Give the other paths a moment to arrive.
        Task.Delay(350).ContinueWith(_ => dispatcher.InvokeAsync(async () =>
        {
            // The list is copied and cleared on the dispatcher thread before running, so paths
            // that arrive during the awaited run start a new batch.
            var batch = Waiting.ToList();
            Waiting.Clear();
            // Only paths sent with the same action as the first one in the batch are run; any
            // others in the batch are dropped. Paths that lie outside every drive are dropped as
            // well.
            var items = batch.Where(b => b.action == batch[0].action)
                .Select(b => Locate(b.item)).OfType<(Drive, string)>().ToList();
            if (items.Count > 0)
                await Run(batch[0].action, items, tray);
        }));
    }
}
