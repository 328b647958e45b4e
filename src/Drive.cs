/*
 * Presents one remote connection as a Windows cloud-files sync root. Explorer's requests for
 * folder listings and file contents are answered from the engine through callbacks, and its
 * deletes and renames are forwarded to the server. A FileSystemWatcher feeds a pending map that an
 * upload loop drains once each path has settled. Server changes come back through timed refreshes,
 * quick checks of reported or open folders, and, for S3 buckets, one whole recursive listing; all
 * of these merge into placeholders under a single lock. A search loop populates folders never
 * shown, so Windows search covers the whole drive. Start creates the folder, connects and starts
 * the loops; Stop cancels them and disconnects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Concurrent;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;
using static Vanara.PInvoke.Kernel32;

namespace Torvorix;

/// <summary>
/// One instance per Connection; it raises PropertyChanged for Status, Problem and StateLabel so a
/// view can bind to them.
/// </summary>
public sealed class Drive(Connection connection) : INotifyPropertyChanged
{
    public Connection Connection { get; } = connection;
    public UIElement Icon => Icons.Make(Catalog.Find(Connection.PresetId), 34);
    /// <summary>
    /// An empty Folder is filled in here, and written back to the Connection, with the first free
    /// name under AppPaths.Drives. For example, "My:Files." becomes "My-Files", or "My-Files 2" if
    /// that folder already exists.
    /// </summary>
    public string Root { get; } = Path.Combine(AppPaths.Drives, connection.Folder == "" ? connection.Folder = FreeFolder(connection.DisplayName) : connection.Folder);
    /// <summary>
    /// Combines the profile, the current user's SID and the connection id, so the same connection
    /// under another profile or user gets a different sync root id. Register, Unregister,
    /// ApplySidebar and Thumbnails all key on this value.
    /// </summary>
    private string RootId => $"Torvorix{AppPaths.Profile}!{WindowsIdentity.GetCurrent().User!.Value}!{Connection.Id}";

    /// <summary>
    /// Tries the cleaned name first, then appends " 2", " 3" and so on until no folder of that name
    /// exists under AppPaths.Drives.
    /// </summary>
    private static string FreeFolder(string name)
    {
        var safe = SafeName(name);
        var candidate = safe;
        for (var n = 2; Directory.Exists(Path.Combine(AppPaths.Drives, candidate)); n++)
            candidate = $"{safe} {n}";
        return candidate;
    }

    private static string SafeName(string name)
    {
        // Each character that is invalid in a file name becomes '-', then surrounding whitespace
        // and trailing dots are dropped. For example, "a/b." gives "a-b"; a name that cleans to
        // nothing falls back to "Connection".
        var clean = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c)).Trim().TrimEnd('.');
        return clean == "" ? "Connection" : clean;
    }

    /// <summary>
    /// Fetch reads into and sends from one buffer of this size, so Windows receives the data in
    /// pieces of at most 1 MiB.
    /// </summary>
    private const int ChunkSize = 1024 * 1024;
    private CF_CALLBACK fetch, list, delete, rename;
    /// <summary>
    /// Set by CfConnectSyncRoot in Start and only meaningful while connected is true; Stop passes
    /// it to CfDisconnectSyncRoot.
    /// </summary>
    private CF_CONNECTION_KEY key;
    private bool connected;
    private readonly ConcurrentDictionary<string, byte> changed = new();        // folders reported since the last refresh
    private DateTime lastWholeListing = DateTime.MinValue;                      // the last whole-bucket listing, for its slow timer
    private int lastItemCount;                                                   // objects the last whole listing saw, to judge its size

    // Placeholder states as Native.State reports them.
    private const uint ReasonPlaceholder = 1;
    /// <summary>
    /// Only items with this bit are updated or removed when the server changes; items without it
    /// are treated as local edits and queued for upload.
    /// </summary>
    private const uint ReasonInSync = 8;
    /// <summary>
    /// A folder with this bit is treated as not yet populated. Refreshes, quick checks,
    /// FindLocalChanges and Uninstall do not descend into it, while SearchRound lists it and then
    /// records it as search-only.
    /// </summary>
    private const uint ReasonPartial = 16;
    /// <summary>
    /// Combined with Offline in Upload to tell a file whose content is not on the disk.
    /// </summary>
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    /// <summary>
    /// SearchRound pauses for SearchStep after every this many folders it lists.
    /// </summary>
    private const int SearchFoldersPerStep = 4;
    /// <summary>
    /// Once a round has seen this many items (files included), it stops queuing new subfolders, but
    /// it still walks the ones already queued.
    /// </summary>
    private const int SearchItemLimit = 50000;
    /// <summary>
    /// Timeout in seconds for the engine calls made from inside the delete and rename callbacks,
    /// which block until those calls return.
    /// </summary>
    private const int CallbackLimit = 55;
    /// <summary>
    /// Tested against the raw delete flags of the delete callback; when the bit is set, the
    /// callback is acknowledged without touching the server.
    /// </summary>
    private const uint UndeleteFlag = 2;

    /// <summary>
    /// The order matters here. The local scan runs before the callbacks are connected, the loops
    /// start only once connected is true, and MapLetter comes last because it does nothing while
    /// not connected.
    /// </summary>
    public async Task Start()
    {
        // Assigning Directory alone clears any other attributes, including the Hidden attribute
        // that Hide sets.
        Directory.CreateDirectory(Root).Attributes = FileAttributes.Directory;
        // Queues, with no delay, everything left out of sync while the drive was not running;
        // UploadLoop picks these up once StartSync has started it.
        FindLocalChanges();
        await Register();

        // The callbacks must stay rooted for as long as Explorer owns the folder.
        fetch = Fetch;
        // Wraps List so that it matches the CF_CALLBACK signature, discarding the callback
        // parameters, which List does not use.
        list = (in CF_CALLBACK_INFO info, in CF_CALLBACK_PARAMETERS _) => List(info);
        delete = Delete;
        rename = Rename;

        // The native side reads this array up to the END entry, so that entry must stay last.
        var callbacks = new[]
        {
            new CF_CALLBACK_REGISTRATION { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA, Callback = fetch },
            new CF_CALLBACK_REGISTRATION { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS, Callback = list },
            new CF_CALLBACK_REGISTRATION { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_DELETE, Callback = delete },
            new CF_CALLBACK_REGISTRATION { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_RENAME, Callback = rename },
            CF_CALLBACK_REGISTRATION.CF_CALLBACK_REGISTRATION_END,
        };
        // Process info is requested so that IsOurs can recognise this process's own deletes; full
        // paths are requested for the callback info. A failed connection throws here, and
        // connected stays false.
        CfConnectSyncRoot(Root, callbacks, default, CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO | CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH,
            out key).ThrowIfFailed();
        connected = true;
        StartSync();
        MapLetter();
    }

    /// <summary>
    /// Registers the sync root with full hydration and full population. Windows judges an item in
    /// sync by its last write time, and the root's context holds the connection id as UTF-8. After
    /// registering, it attaches thumbnails and applies the sidebar pin.
    /// </summary>
    public async Task Register()
    {
        var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(Root);
        Windows.Storage.Provider.StorageProviderSyncRootManager.Register(new Windows.Storage.Provider.StorageProviderSyncRootInfo
        {
            Id = RootId,
            Path = folder,
            DisplayNameResource = Connection.DisplayName,
            IconResource = Environment.ProcessPath + ",0",
            HydrationPolicy = Windows.Storage.Provider.StorageProviderHydrationPolicy.Full,
            HydrationPolicyModifier = Windows.Storage.Provider.StorageProviderHydrationPolicyModifier.None,
            PopulationPolicy = Windows.Storage.Provider.StorageProviderPopulationPolicy.Full,
            InSyncPolicy = Windows.Storage.Provider.StorageProviderInSyncPolicy.FileLastWriteTime,
            HardlinkPolicy = Windows.Storage.Provider.StorageProviderHardlinkPolicy.None,
            ShowSiblingsAsGroup = false,
            Version = "1",
            ProtectionMode = Windows.Storage.Provider.StorageProviderProtectionMode.Unknown,
            Context = Windows.Security.Cryptography.CryptographicBuffer.ConvertStringToBinary(Connection.Id, Windows.Security.Cryptography.BinaryStringEncoding.Utf8),
        });
        Thumbnails.Attach(RootId);
        ApplySidebar();
    }

    public bool IsConnected => connected;

    /// <summary>
    /// True only for paths strictly below Root, not for Root itself; the comparison ignores case.
    /// </summary>
    public bool Holds(string path) => path.StartsWith(Root + "\\", StringComparison.OrdinalIgnoreCase);

    public string RemotePath(string path) => Relative(path);

    // The folder is pinned in the sidebar only while licensed and mounted.
    public void ApplySidebar()
    {
        // The sync root manager's entry for this root is looked up under HKLM first and then under
        // HKCU, to find the CLSID of the namespace entry the shell created for it.
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager\" + RootId)
                      ?? Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager\" + RootId);
        if (key?.GetValue("NamespaceCLSID") is not string clsid)
        {
            AppPaths.Write("no sidebar entry found for " + Connection.Id);
            return;
        }
        // The pin value is set in both the plain and the WOW6432Node class views under HKCU; a
        // view whose key does not exist is skipped.
        foreach (var root in new[] { @"Software\Classes\CLSID\", @"Software\Classes\WOW6432Node\CLSID\" })
        using (var entry = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(root + clsid, true))
            entry?.SetValue("System.IsPinnedToNameSpaceTree", Licence.Licensed && Connection.Mounted ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
        Native.NotifyShell();
    }

    /// <summary>
    /// Disconnects the drive but keeps its contents on disk, hiding the folder; Start clears the
    /// Hidden attribute again.
    /// </summary>
    public void Hide()
    {
        Stop();
        ApplySidebar();
        if (Directory.Exists(Root)) File.SetAttributes(Root, FileAttributes.Hidden | FileAttributes.Directory);
    }

    private string LetterKey => @"Software\Classes\Applications\Explorer.exe\Drives\" + Connection.DriveLetter;

    /// <summary>
    /// Does nothing without a letter or before Start has connected. When unlicensed, it removes any
    /// mapping instead. A letter already taken sets Status rather than throwing. After a successful
    /// mapping, a label and icon are written under HKCU for Explorer to show.
    /// </summary>
    public void MapLetter()
    {
        var letter = Connection.DriveLetter;
        if (letter == "" || !connected) return;
        if (!Licence.Licensed) { RemoveLetter(); return; }
        if (!Native.MapDrive(letter, Root))
        {
            AppPaths.Write("drive " + letter + ": is already in use");
            Status = Localizer.Translate("Drive {0}: is in use.", letter);
            return;
        }
        // The drive is nothing but this connection, so say so rather than showing "Local disk".
        using (var label = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(LetterKey + @"\DefaultLabel")) label.SetValue("", Connection.DisplayName);
        using (var icon = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(LetterKey + @"\DefaultIcon")) icon.SetValue("", Environment.ProcessPath + ",0");
        Native.NotifyShell();
    }

    /// <summary>
    /// Unmaps the letter and deletes its whole registry subtree; a subtree that is already gone
    /// does not throw.
    /// </summary>
    public void RemoveLetter()
    {
        if (Connection.DriveLetter == "") return;
        Native.UnmapDrive(Connection.DriveLetter, Root);
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(LetterKey, false);
        Native.NotifyShell();
    }

    public void ShowInExplorer() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + Root + "\""));

    /// <summary>
    /// Removes the letter, cancels the loops and the watcher, then disconnects. The connected flag
    /// keeps a second call from disconnecting again.
    /// </summary>
    public void Stop()
    {
        RemoveLetter();
        StopSync();
        if (connected) CfDisconnectSyncRoot(key);
        connected = false;
    }

    /// <summary>
    /// Unlike Hide, this unregisters the sync root and deletes Root recursively, including files
    /// that were never uploaded.
    /// </summary>
    public void Remove()
    {
        Stop();
        Windows.Storage.Provider.StorageProviderSyncRootManager.Unregister(RootId);
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }

    private string PathOf(in CF_CALLBACK_INFO info) => Relative(info.NormalizedPath);

    /// <summary>
    /// Drops any drive letter before comparing, so both the volume-relative NormalizedPath of a
    /// callback and a full path reduce to the same form. With Root "C:\Users\x\Drives\Box", the
    /// path "\Users\x\Drives\Box\a\b.txt" gives "a/b.txt". Root itself, and any path not under the
    /// prefix, give "".
    /// </summary>
    private string Relative(string volumePath)
    {
        var prefix = Root[2..]; // under the drive's own letter
        var p = volumePath.Length > 1 && volumePath[1] == ':' ? volumePath[2..] : volumePath;
        if (!p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return "";
        return p[prefix.Length..].TrimStart('\\').Replace('\\', '/');
    }

    /// <summary>
    /// Same letter-stripping as Relative, but it requires Root itself or a separator after the
    /// prefix. Rename uses it to tell a move out of the drive from a move within it.
    /// </summary>
    private bool Inside(string volumePath)
    {
        var prefix = Root[2..];
        var p = volumePath.Length > 1 && volumePath[1] == ':' ? volumePath[2..] : volumePath;
        return p.Equals(prefix, StringComparison.OrdinalIgnoreCase) || p.StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Echoes the connection and transfer keys of the callback, which CfExecute needs in order to
    /// match the reply to the request being answered.
    /// </summary>
    private static CF_OPERATION_INFO Operation(in CF_CALLBACK_INFO info, CF_OPERATION_TYPE type) => new()
    {
        StructSize = (uint)Marshal.SizeOf<CF_OPERATION_INFO>(),
        Type = type,
        ConnectionKey = info.ConnectionKey,
        TransferKey = info.TransferKey,
    };

    // Explorer wants only what was asked for: starting at the byte it names,
    // for exactly as many bytes as it named.
    private static HRESULT Send(CF_OPERATION_INFO op, NTStatus status, nint buffer, long offset, long length)
    {
        var send = CF_OPERATION_PARAMETERS.Create(new CF_OPERATION_PARAMETERS.TRANSFERDATA
        {
            CompletionStatus = status,
            Buffer = buffer,
            Offset = offset,
            Length = length,
        });
        return CfExecute(ref op, ref send);
    }

    /// <summary>
    /// Answers FETCH_DATA on the callback thread, blocking on the engine stream. Each chunk is
    /// filled completely before it is sent, so the pieces are contiguous from the requested offset.
    /// For a request at offset 0 for 2.5 MiB, it sends 1 MiB at 0, 1 MiB at 1 MiB and 0.5 MiB at 2
    /// MiB. A stream that ends early, a refused send or a cancel fails the rest of the range.
    /// </summary>
    private void Fetch(in CF_CALLBACK_INFO info, in CF_CALLBACK_PARAMETERS parameters)
    {
        var path = PathOf(info);
        var op = Operation(info, CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA);
        var start = parameters.FetchData.RequiredFileOffset;
        var length = parameters.FetchData.RequiredLength;
        var transfer = Transfers.Begin(Path.GetFileName(path), Connection.DisplayName, upload: false, length);

        var buffer = new byte[ChunkSize];
        // Pinned so that the address handed to CfExecute stays valid across every send; the
        // finally block frees it even after a failure.
        var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            using var stream = Engine.Open(Connection.Fs, path, start, length).GetAwaiter().GetResult();
            while (length > 0)
            {
                int got = 0;
                // Read may return fewer bytes than asked for, so it repeats until the chunk is
                // full, the remaining length is reached or the stream ends.
                while (got < buffer.Length && got < length)
                {
                    var n = stream.Read(buffer, got, (int)Math.Min(buffer.Length - got, length - got));
                    if (n == 0) break;
                    got += n;
                }
                // Nothing read means the stream has ended; the check after the loop then turns any
                // shortfall into an error.
                if (got == 0) break;

                var result = Send(op, NTStatus.STATUS_SUCCESS, pin.AddrOfPinnedObject(), start, got);
                if (result.Failed) throw new EngineException($"Windows refused the data: {result}");

                start += got;
                length -= got;
                transfer.Add(got);
                // A cancel requested through Transfers throws here, which the catch below turns
                // into a failed completion for the unsent part.
                if (transfer.CancelRequested) throw new OperationCanceledException();
            }
            if (length > 0) throw new EngineException(Localizer.Translate("The server stopped sending."));
            transfer.Finish(null);
        }
        catch (Exception ex)
        {
            AppPaths.Write("could not read " + path + ": " + ex.Message);
            transfer.Finish(ex);
            // The failure covers only what was not yet sent: start and length have already been
            // advanced past every successful chunk. Refresh is started without being awaited, so
            // the callback returns at once.
            Send(op, NTStatus.STATUS_UNSUCCESSFUL, default, start, length);
            Refresh();
        }
        finally { pin.Free(); }
    }

    /// <summary>
    /// The identity stored with each placeholder is the item's remote path in UTF-8; for example,
    /// path "docs" and name "a.txt" give "docs/a.txt", and Upload builds the same bytes from
    /// Relative. The bytes stay pinned in the caller's list until the native call that reads the
    /// pointer has returned. Items are created marked in sync, and folders get size 0.
    /// </summary>
    private static CF_PLACEHOLDER_CREATE_INFO Placeholder(JsonElement item, string path, List<GCHandle> pins)
    {
        var name = item.GetProperty("Name").GetString()!;
        var isDir = item.GetProperty("IsDir").GetBoolean();
        var identity = System.Text.Encoding.UTF8.GetBytes(path == "" ? name : path + "/" + name);
        var pin = GCHandle.Alloc(identity, GCHandleType.Pinned);
        pins.Add(pin);

        var modified = ModTime(item);
        // A modification time equal to Engine.UnknownDate leaves all four timestamps zero instead
        // of stamping that date.
        var stamp = modified == Engine.UnknownDate ? new System.Runtime.InteropServices.ComTypes.FILETIME() : Stamp(modified);
        return new CF_PLACEHOLDER_CREATE_INFO
        {
            RelativeFileName = name,
            FileIdentity = pin.AddrOfPinnedObject(),
            FileIdentityLength = (uint)identity.Length,
            Flags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC,
            FsMetadata = Metadata(isDir, isDir ? 0 : item.GetProperty("Size").GetInt64(), stamp),
        };
    }

    // An absent or malformed modification time means now.
    private static DateTimeOffset ModTime(JsonElement item) =>
        item.TryGetProperty("ModTime", out var raw) && raw.TryGetDateTimeOffset(out var date) ? date : DateTimeOffset.UtcNow;

    /// <summary>
    /// Splits the 64-bit FILETIME tick count into two 32-bit halves; the int casts keep the bits
    /// unchanged. Ticks of 0x1_0000_0005 give a low part of 5 and a high part of 1.
    /// </summary>
    private static System.Runtime.InteropServices.ComTypes.FILETIME Stamp(DateTimeOffset when)
    {
        var ticks = when.ToFileTime();
        return new() { dwLowDateTime = (int)ticks, dwHighDateTime = (int)(ticks >> 32) };
    }

    /// <summary>
    /// Creation, write, access and change times all receive the same stamp; files are given the
    /// NORMAL attribute and folders the DIRECTORY attribute.
    /// </summary>
    private static CF_FS_METADATA Metadata(bool isDir, long size, System.Runtime.InteropServices.ComTypes.FILETIME stamp) => new()
    {
        FileSize = size,
        BasicInfo = new FILE_BASIC_INFO
        {
            FileAttributes = isDir ? FileFlagsAndAttributes.FILE_ATTRIBUTE_DIRECTORY : FileFlagsAndAttributes.FILE_ATTRIBUTE_NORMAL,
            CreationTime = stamp, LastWriteTime = stamp, LastAccessTime = stamp, ChangeTime = stamp,
        },
    };

    /// <summary>
    /// Answers FETCH_PLACEHOLDERS for one folder. It lists the folder through the engine and sends
    /// every child in a single TRANSFER_PLACEHOLDERS reply, with on-demand population disabled, so
    /// Windows does not ask for this folder again. Later server changes reach it through Merge. Any
    /// failure is reported back as STATUS_UNSUCCESSFUL, so the request is always answered.
    /// </summary>
    private void List(in CF_CALLBACK_INFO info)
    {
        var path = PathOf(info);
        var op = Operation(info, CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_PLACEHOLDERS);
        var pins = new List<GCHandle>();
        var size = Marshal.SizeOf<CF_PLACEHOLDER_CREATE_INFO>();
        nint array = 0;
        try
        {
            var result = Engine.Call("operations/list", new { fs = Connection.Fs, remote = path, opt = new { showHash = true } }).GetAwaiter().GetResult();
            var items = result.GetProperty("list").EnumerateArray().Select(item => Placeholder(item, path, pins)).ToList();

            // The whole listing has to be one block: Explorer reads it as a
            // packed array, not a chain of remembered pointers.
            array = Marshal.AllocHGlobal(Math.Max(1, size * items.Count));
            for (var i = 0; i < items.Count; i++) Marshal.StructureToPtr(items[i], array + i * size, false);
            var send = CF_OPERATION_PARAMETERS.Create(new CF_OPERATION_PARAMETERS.TRANSFERPLACEHOLDERS
            {
                Flags = CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS.CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION,
                CompletionStatus = NTStatus.STATUS_SUCCESS,
                PlaceholderTotalCount = items.Count,
                PlaceholderArray = array,
                PlaceholderCount = (uint)items.Count,
            });
            var status = CfExecute(ref op, ref send);
            if (status.Failed) AppPaths.Write($"listing /{path} failed: {status}");
        }
        catch (Exception ex)
        {
            AppPaths.Write("could not list /" + path + ": " + ex.Message);
            // The failure reply carries no placeholders, only the status.
            var send = CF_OPERATION_PARAMETERS.Create<CF_OPERATION_PARAMETERS.TRANSFERPLACEHOLDERS>(new()
            {
                CompletionStatus = NTStatus.STATUS_UNSUCCESSFUL,
            });
            CfExecute(ref op, ref send);
        }
        finally
        {
            // The array and the identity pins are released only after CfExecute, the last reader
            // of both, has returned.
            if (array != 0) Marshal.FreeHGlobal(array);
            pins.ForEach(p => p.Free());
        }
    }

    // ---- Keeping what Explorer shows in step with what is on the bucket ----

    // An S3 bucket is listed whole, on a schedule of its own.
    private bool Bucket => Connection.Backend == "s3";
    // With a change feed the whole listing is only a backstop; without one,
    // a pass is spread out according to how many objects the last one saw.
    private TimeSpan WholeListingInterval => S3Events.Alive(Connection.Id)
        ? TimeSpan.FromMinutes(30)
        : TimeSpan.FromSeconds(Math.Max(30, Math.Ceiling(Math.Max(lastItemCount, 1) / 1000.0) * 86400.0 / 20000));

    /// <summary>
    /// Records the reported remote folders and starts a quick check without waiting for it. If a
    /// check is already running, the folders stay in changed and are picked up by the next one, at
    /// most three seconds later.
    /// </summary>
    public void MarkChanged(IEnumerable<string> remoteFolders)
    {
        foreach (var folder in remoteFolders) changed[folder] = 0;
        _ = Task.Run(QuickCheck);
    }

    /// <summary>
    /// Runs a quick check every three seconds until the drive stops.
    /// </summary>
    private async Task QuickLoop(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(3), stop); }
            catch (OperationCanceledException) { break; }
            await QuickCheck();
        }
    }

    // Only one check runs at a time; what it leaves waits for the next.
    private readonly SemaphoreSlim quick = new(1, 1);
    /// <summary>
    /// Does nothing while RefreshMinutes is 0 or the drive is not connected. The zero-timeout
    /// WaitAsync makes an overlapping call return at once instead of queuing. Each reported folder
    /// is mapped to its nearest populated local folder, and populated folders open in Explorer are
    /// added. Every target is listed and merged once; a failure is only logged at debug level and
    /// does not stop the other folders.
    /// </summary>
    private async Task QuickCheck()
    {
        if (Settings.Shared.RefreshMinutes == 0 || !connected) return;
        if (!await quick.WaitAsync(0)) return;
        try
        {
            // Each folder is listed once, however often it was reported.
            var targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var remote in changed.Keys)
            {
                // Removed before the listing, so a folder reported again while this check runs
                // goes back into changed and is checked next time.
                changed.TryRemove(remote, out _);
                var (local, folder) = Nearest(remote);
                if (local is not null) targets[local] = folder;
            }
            // And folders open in Explorer right now.
            foreach (var open in ExplorerWindows.OpenFolders())
            {
                var local = OnDisk(open);
                if (local is null) continue;
                var state = Native.State(local);
                if (state == null || (state.Value.Reason & ReasonPartial) != 0) continue;
                // Root maps to "", and anything below it to the rest of the path with forward
                // slashes. With Root "D:\R", the path "D:\R\a\b" becomes "a/b".
                targets[local] = local.Length == Root.Length ? "" : local[(Root.Length + 1)..].Replace('\\', '/');
            }
            foreach (var (local, remote) in targets)
            try
            {
                var result = await Engine.Call("operations/list", new { fs = Connection.Fs, remote, opt = new { showHash = true } });
                MergeLocked(local, remote, result.GetProperty("list").EnumerateArray());
            }
            catch (Exception ex) { AppPaths.Debug("quick check /" + remote + ": " + ex.Message); }
        }
        finally { quick.Release(); }
    }

    /// <summary>
    /// Climbs one path segment at a time until it finds a local folder that exists and is
    /// populated. For "a/b/c", where only "a" is populated, it tries "a/b/c", then "a/b", then "a",
    /// and returns (Root\a, "a"). If Root itself does not qualify, it returns a null local path,
    /// and the caller skips the folder.
    /// </summary>
    private (string? Local, string Remote) Nearest(string remote)
    {
        while (true)
        {
            var local = remote == "" ? Root : Path.Combine(Root, remote.Replace('/', '\\'));
            if (Directory.Exists(local) && Native.State(local) is { } state && (state.Reason & ReasonPartial) == 0)
                return (local, remote);
            if (remote == "") return (null, "");
            var slash = remote.LastIndexOf('/');
            remote = slash < 0 ? "" : remote[..slash];
        }
    }

    // A folder opened under the drive letter is the same folder under Root.
    private string? OnDisk(string path)
    {
        path = path.TrimEnd('\\');
        if (Connection.DriveLetter != "" && path.Length >= 2 && path[1] == ':'
            && char.ToUpperInvariant(path[0]) == char.ToUpperInvariant(Connection.DriveLetter[0]))
            path = Root + path[2..];
        if (path.Equals(Root, StringComparison.OrdinalIgnoreCase)) return Root;
        if (!path.StartsWith(Root + "\\", StringComparison.OrdinalIgnoreCase)) return null;
        return path;
    }

    // One recursive listing of the whole bucket, merged folder by folder.
    private async Task RefreshWholeBucket()
    {
        var watch = DateTime.UtcNow;
        // One recursive call with ListR, folders included, allowed up to 900 s because a large
        // bucket can be slow to list.
        var result = await Engine.Call("operations/list", new { fs = Connection.Fs, remote = "", opt = new { recurse = true }, _config = new { UseListR = true } }, timeoutSeconds: 900);
        // The root is seeded so that an empty bucket still merges Root and removes in-sync local
        // items that are gone remotely.
        var byFolder = new Dictionary<string, List<JsonElement>>(StringComparer.Ordinal) { [""] = [] };
        var items = 0;
        foreach (var item in result.GetProperty("list").EnumerateArray())
        {
            items++;
            var path = item.GetProperty("Path").GetString()!;
            var slash = path.LastIndexOf('/');
            var folder = slash < 0 ? "" : path[..slash];
            if (!byFolder.TryGetValue(folder, out var inFolder)) byFolder[folder] = inFolder = [];
            inFolder.Add(item);
            // Every directory gets an entry, even one with no children, so merging it removes
            // local in-sync contents that are gone rather than skipping the folder.
            if (item.GetProperty("IsDir").GetBoolean() && !byFolder.ContainsKey(path)) byFolder[path] = [];
        }

        var stack = new Stack<(string Local, string Remote)>();
        stack.Push((Root, ""));
        while (stack.Count > 0)
        {
            var (local, remote) = stack.Pop();
            // A local folder with no entry in the listing is not merged here; the Merge of its
            // parent is what removes it.
            if (!byFolder.TryGetValue(remote, out var list)) continue;
            foreach (var next in MergeLocked(local, remote, list)) stack.Push(next);
        }
        lastItemCount = items;
        lastWholeListing = DateTime.UtcNow;
        AppPaths.Debug($"whole listing of {Connection.Id}: {items} items in {(DateTime.UtcNow - watch).TotalSeconds:F1} s");
    }

    // ---- Keeping searchable what has never been shown ----

    // Folders populated only so that search can find what is in them.
    private HashSet<string>? searchOnly;
    /// <summary>
    /// One file per connection under AppPaths.Data, holding the full local paths of the search-only
    /// folders.
    /// </summary>
    private string SearchFile => Path.Combine(AppPaths.Data, "search-" + Connection.Id + ".json");

    /// <summary>
    /// Loaded on first use; a missing or unreadable file gives an empty set. Paths are compared
    /// without regard to case, and callers lock on the set itself.
    /// </summary>
    private HashSet<string> SearchOnly
    {
        get
        {
            if (searchOnly != null) return searchOnly;
            var saved = Array.Empty<string>();
            try { saved = JsonSerializer.Deserialize<string[]>(File.ReadAllText(SearchFile)) ?? Array.Empty<string>(); }
            catch { }
            return searchOnly = new HashSet<string>(saved, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Holds the set's lock while serialising and writing, so the set cannot change in the middle
    /// of a save.
    /// </summary>
    private void SaveSearchOnly()
    {
        lock (SearchOnly) File.WriteAllText(SearchFile, JsonSerializer.Serialize(SearchOnly));
    }

    private bool IsSearchOnly(string folder)
    {
        lock (SearchOnly) return SearchOnly.Contains(folder);
    }

    /// <summary>
    /// Wakes every 30 seconds. A round starts only when whole-drive search is enabled and at least
    /// SearchInterval has passed since the last completed round. A round that returns false,
    /// because it was stopped or a listing failed, leaves finished unchanged, so another attempt
    /// follows 30 seconds later. A cancel during a round ends the loop.
    /// </summary>
    private async Task SearchLoop(CancellationToken stop)
    {
        var finished = DateTime.MinValue;
        while (!stop.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(30), stop); }
            catch (OperationCanceledException) { break; }
            if (!Settings.Shared.SearchWholeDrives || DateTime.UtcNow - finished < SearchInterval) continue;
            try
            {
                if (await SearchRound(stop)) finished = DateTime.UtcNow;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppPaths.Write("search listing for " + Connection.Id + " stopped: " + ex.Message);
            }
        }
    }

    // Walks the whole drive, a few folders at a time. Folders Explorer has not
    // been shown are populated and remembered as search-only.
    private async Task<bool> SearchRound(CancellationToken stop)
    {
        var folders = new Queue<(string Local, string Remote)>();
        folders.Enqueue((Root, ""));
        var seen = 0;
        var listed = 0;
        while (folders.Count > 0)
        {
            if (stop.IsCancellationRequested || !Settings.Shared.SearchWholeDrives) return false;
            var (local, remote) = folders.Dequeue();
            // A folder with no state, for example one deleted since it was queued, is skipped.
            if (Native.State(local) is not { } state) continue;
            var partial = (state.Reason & ReasonPartial) != 0;
            JsonElement items;
            if (partial || IsSearchOnly(local))
            {
                try
                {
                    var result = await Engine.Call("operations/list", new { fs = Connection.Fs, remote, opt = new { showHash = true } });
                    items = result.GetProperty("list");
                }
                catch (Exception ex)
                {
                    AppPaths.Write("search listing /" + remote + ": " + ex.Message);
                    return false;
                }
                // The returned folder list is not used here, because this walk queues subfolders
                // from the items itself.
                MergeLocked(local, remote, items.EnumerateArray());
                if (partial)
                {
                    // Adding the folder to SearchOnly keeps Merge's descent, and so refreshes, out
                    // of it, while later rounds still relist it.
                    Native.MarkPopulated(local);
                    lock (SearchOnly) SearchOnly.Add(local);
                    SaveSearchOnly();
                }
            }
            else
            {
                var result = await Engine.Call("operations/list", new { fs = Connection.Fs, remote, opt = new { dirsOnly = true } });
                items = result.GetProperty("list");
            }

            foreach (var item in items.EnumerateArray())
            {
                seen++;
                // seen counts every item, files included, so a round queues no new folders after
                // 50,000 items in total, wherever they were.
                if (!item.GetProperty("IsDir").GetBoolean() || seen >= SearchItemLimit) continue;
                var name = item.GetProperty("Name").GetString()!;
                // Folders with local-only names, such as $RECYCLE.BIN, are never walked.
                if (!IsLocalOnly(name))
                    folders.Enqueue((Path.Combine(local, name), remote == "" ? name : remote + "/" + name));
            }

            // With SearchStep at 10 seconds, walking 100 folders includes 25 pauses, or at least
            // 250 seconds of waiting.
            if (++listed % SearchFoldersPerStep == 0) await Task.Delay(SearchStep, stop);
        }
        return true;
    }

    /// <summary>
    /// Matches the fixed name set without regard to case, the "~$" prefix, and the .tmp,
    /// .crdownload and .partial extensions. Such names are never uploaded, never removed when
    /// absent on the server, and never moved there on rename.
    /// </summary>
    private static bool IsLocalOnly(string name) =>
        LocalOnlyNames.Contains(name) || name.StartsWith("~$")
        || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".crdownload", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shared by the four loops that StartSync starts; a new source is created on each StartSync.
    /// </summary>
    private CancellationTokenSource? sync;
    private FileSystemWatcher? watcher;
    /// <summary>
    /// Maps a full local path to the time it becomes due. Queuing again overwrites that time, so
    /// repeated events keep pushing it back: changes at t and at t+1 s make the path due at t+2.5
    /// s.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counts consecutive failed uploads per path; the count sets the retry delay and is cleared by
    /// a successful upload.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> failures = new(StringComparer.OrdinalIgnoreCase);
    // Items this process is removing itself, whose delete callbacks need no server call.
    private readonly ConcurrentDictionary<string, byte> removingLocally = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets only one refresh pass run at a time; a Refresh made while one is running returns
    /// without listing anything.
    /// </summary>
    private readonly SemaphoreSlim refreshing = new(1, 1);
    // The pause after each few folders of a search round.
    private static readonly TimeSpan SearchStep = TimeSpan.FromSeconds(10);
    // How often a whole drive is walked so that search can find whatever Explorer
    // has not been shown.
    private static readonly TimeSpan SearchInterval = TimeSpan.FromHours(6);
    // How long a changed file is left alone before it is uploaded.
    private static readonly TimeSpan Settle = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// Compared without regard to case.
    /// </summary>
    private static readonly HashSet<string> LocalOnlyNames = new(StringComparer.OrdinalIgnoreCase)
    { "desktop.ini", "Thumbs.db", "ehthumbs.db", "$RECYCLE.BIN", "System Volume Information" };

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises notifications only when the value actually changes, and raises one for StateLabel as
    /// well, since StateLabel is built from Status.
    /// </summary>
    public string Status
    {
        get => status;
        private set
        {
            if (status == value) return;
            status = value;
            PropertyChanged?.Invoke(this, new(nameof(Status)));
            PropertyChanged?.Invoke(this, new(nameof(StateLabel)));
        }
    }
    private string status = "";

    /// <summary>
    /// Raises notifications on every assignment, even of the same value, and marks the drive as
    /// checked whether the result is a success or a failure.
    /// </summary>
    public string? Problem
    {
        get => problem;
        private set
        {
            problem = value;
            checkedOnce = true;
            PropertyChanged?.Invoke(this, new(nameof(Problem)));
            PropertyChanged?.Invoke(this, new(nameof(StateLabel)));
        }
    }

    private string? problem;
    private bool checkedOnce;

    /// <summary>
    /// True until Problem has been assigned for the first time.
    /// </summary>
    public bool Checking => !checkedOnce;

    /// <summary>
    /// Returns "Disconnected" when not mounted, "Checking…" until the first check result, and
    /// "Can't connect" while Problem is set; otherwise it shows Status, or "Connected" when Status
    /// is empty.
    /// </summary>
    public string StateLabel =>
        Connection.Mounted ? checkedOnce ? Problem is null ? (Status != "" ? Status : Localizer.Translate("Connected")) : Localizer.Translate("Can't connect") : Localizer.Translate("Checking…") : Localizer.Translate("Disconnected");

    /// <summary>
    /// Lists the remote root without modification times or MIME types, as a quick reachability
    /// check; the outcome is recorded in Problem.
    /// </summary>
    public async Task Check()
    {
        try
        {
            await Engine.Call("operations/list", new { fs = Connection.Fs, remote = "", opt = new { noModTime = true, noMimeType = true } });
            Problem = null;
        }
        catch (Exception ex) { Problem = ex.Message; }
    }

    // ---- Explorer to server: watch the folder ----

    private void StartSync()
    {
        // Created, changed and renamed paths are queued under their new names. Deletions are not
        // watched, because removals reach the server through the Delete callback.
        watcher = new FileSystemWatcher(Root)
        {
            IncludeSubdirectories = true,
            InternalBufferSize = 262144,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        watcher.Created += (_, e) => Queue(e.FullPath);
        watcher.Changed += (_, e) => Queue(e.FullPath);
        watcher.Renamed += (_, e) => Queue(e.FullPath);
        // Errors, such as a buffer overflow, are only logged; nothing is rescanned.
        watcher.Error += (_, e) => AppPaths.Write("watcher for " + Connection.Id + ": " + e.GetException().Message);
        watcher.EnableRaisingEvents = true;

        // The four loops run on the thread pool under one token, and an initial refresh is started
        // immediately without waiting.
        sync = new();
        var stop = sync.Token;
        _ = Task.Run(() => UploadLoop(stop));
        _ = Task.Run(() => RefreshLoop(stop));
        _ = Task.Run(() => QuickLoop(stop));
        _ = Task.Run(() => SearchLoop(stop));
        Refresh();
    }

    /// <summary>
    /// Cancelling ends each loop at its next wait. Uploads or listings already in progress are not
    /// interrupted.
    /// </summary>
    private void StopSync()
    {
        sync?.Cancel();
        watcher?.Dispose();
        watcher = null;
    }

    // Anything under a local-only name is never uploaded; the rest waits until
    // it has settled.
    private void Queue(string path, TimeSpan? delay = null)
    {
        // The check applies to every segment of the path, so anything inside a local-only folder
        // such as "$RECYCLE.BIN", or any "~$" file, is dropped.
        if (path.Split('\\').Any(IsLocalOnly)) return;
        pending[path] = DateTime.UtcNow + (delay ?? Settle);
    }

    // Whatever is not in sync from before the drive was connected is queued for upload.
    private void FindLocalChanges()
    {
        // Depth-first walk that skips partial folders and any folder it cannot read. Each item
        // that is not in sync is queued with no delay, so it is due on the upload loop's first
        // pass.
        var folders = new Stack<string>();
        folders.Push(Root);
        while (folders.Count > 0)
        {
            string[] entries;
            try { entries = Directory.GetFileSystemEntries(folders.Pop()); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var path in entries)
            {
                var state = Native.State(path);
                if (state == null || IsLocalOnly(Path.GetFileName(path))) continue;
                if ((state.Value.Attributes & FileAttributes.Directory) != 0)
                {
                    if ((state.Value.Reason & ReasonPartial) == 0) folders.Push(path);
                    if ((state.Value.Reason & ReasonInSync) == 0) Queue(path, TimeSpan.Zero);
                }
                else if ((state.Value.Reason & ReasonInSync) == 0) Queue(path, TimeSpan.Zero);
            }
        }
    }

    /// <summary>
    /// Every 400 ms, takes the paths that are due, shortest first, so a folder is handled before
    /// anything inside it in the same pass. TryRemove claims each path once; an event arriving
    /// during an upload queues the path again. After a failure, the retry waits 2^tries seconds,
    /// capped at 120: 2 s, then 4 s, and so on up to 120 s from the seventh failure. Status clears
    /// only once nothing is pending or failing.
    /// </summary>
    private async Task UploadLoop(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try { await Task.Delay(400, stop); } catch (OperationCanceledException) { break; }
            var due = pending.Where(p => p.Value <= DateTime.UtcNow).Select(p => p.Key).OrderBy(p => p.Length).ToList();
            foreach (var path in due)
            {
                if (stop.IsCancellationRequested) return;
                if (!pending.TryRemove(path, out _)) continue;
                try
                {
                    await Upload(path);
                    failures.TryRemove(path, out _);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    var tries = failures.AddOrUpdate(path, 1, (_, n) => n + 1);
                    AppPaths.Write("could not upload " + Relative(path) + ": " + ex.Message);
                    Status = Localizer.Translate("Couldn't upload {0}. Trying again…", Path.GetFileName(path));
                    Queue(path, TimeSpan.FromSeconds(Math.Min(120, Math.Pow(2, tries))));
                }
            }
            if (pending.IsEmpty && failures.IsEmpty) Status = "";
        }
    }

    /// <summary>
    /// Skips items that are gone, already in sync, or files whose content is not on the disk. A
    /// folder is created on the server and marked in sync; if it was created locally, its children
    /// are queued as well. A file is first compared with the server's copy, so it may be marked in
    /// sync without a transfer, kept alongside a newer server version, or copied up.
    /// </summary>
    private async Task Upload(string path)
    {
        if (Native.State(path) is not { } state) return;
        var isDir = (state.Attributes & FileAttributes.Directory) != 0;
        var placeholder = (state.Reason & ReasonPlaceholder) != 0;
        if ((state.Reason & ReasonInSync) != 0) return;
        // A file whose content is not on the disk has nothing to upload.
        if (!isDir && (state.Attributes & (FileAttributes.Offline | RecallOnDataAccess)) != 0) return;

        var relative = Relative(path);
        var name = Path.GetFileName(path);
        var identity = System.Text.Encoding.UTF8.GetBytes(relative);
        if (isDir)
        {
            await Engine.Call("operations/mkdir", new { fs = Connection.Fs, remote = relative });
            Native.MarkInSync(path, identity, placeholder);
            if (!placeholder)
                foreach (var child in Directory.GetFileSystemEntries(path)) Queue(child, TimeSpan.Zero);
            return;
        }

        // Size and write time are captured before the upload, so that a change made during the
        // copy can be detected afterwards.
        var (size, written) = Stamp(path);
        // Still being written by somebody: try again shortly.
        try { using (new FileStream(path, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read)) { } }
        catch (IOException)
        {
            Queue(path, TimeSpan.FromSeconds(3));
            return;
        }

        // A file the server does not have goes straight to the upload.
        if (await Server(relative) is { } server)
        {
            // The server's copy counts as newer only when it is more than 2 s later. With a local
            // time of 10:00:00, a server time of 10:00:03 goes to KeepBoth. A server time of
            // 10:00:01 with the same size, for a file that is not a placeholder, is simply marked
            // in sync.
            var newer = server.Modified.UtcDateTime > written.AddSeconds(2);
            if (!placeholder && !newer && server.Size == size
                && Math.Abs((server.Modified.UtcDateTime - written).TotalSeconds) <= 2)
            {
                Native.MarkInSync(path, identity, false);
                return;
            }
            if (newer)
            {
                await KeepBoth(path, relative, name, placeholder);
                return;
            }
        }

        Status = Localizer.Translate("Uploading {0}…", name);
        var transfer = Transfers.Begin(name, Connection.DisplayName, upload: true, size);
        try
        {
            // The copy uses the local parent folder as the source filesystem and the file name as
            // the source remote.
            await Engine.RunJob("operations/copyfile", new Dictionary<string, object>
            {
                ["srcFs"] = Path.GetDirectoryName(path)!,
                ["srcRemote"] = name,
                ["dstFs"] = Connection.Fs,
                ["dstRemote"] = relative,
            }, transfer);
            transfer.Finish(null);
        }
        catch (Exception ex)
        {
            transfer.Finish(ex);
            throw;
        }

        // The file vanished during the copy; the uploaded copy is removed from the server only if
        // the file never was a placeholder.
        if (!File.Exists(path))
        {
            if (!placeholder) await RemoveRemote(relative, false);
            return;
        }
        // A different size or write time means the file was changed during the copy, so it is
        // queued again with the normal settle delay instead of being marked in sync.
        if (Stamp(path) != (size, written))
        {
            Queue(path);
            return;
        }
        Native.MarkInSync(path, identity, placeholder);
    }

    /// <summary>
    /// Returns null when the stat result has no item object. A missing modification time reads as
    /// now, via ModTime.
    /// </summary>
    private async Task<(long Size, DateTimeOffset Modified)?> Server(string relative)
    {
        var result = await Engine.Call("operations/stat", new { fs = Connection.Fs, remote = relative });
        if (!result.TryGetProperty("item", out var item) || item.ValueKind != JsonValueKind.Object) return null;
        return (item.GetProperty("Size").GetInt64(), ModTime(item));
    }

    // Every delete and rename Explorer reports has to be answered, or it waits forever.
    private static void Ack(CF_OPERATION_INFO op, CF_OPERATION_PARAMETERS send)
    {
        // A failed acknowledgement is only logged; the callback still returns.
        var result = CfExecute(ref op, ref send);
        if (result.Failed) AppPaths.Write($"acknowledging a change failed: {result}");
    }

    private static CF_OPERATION_PARAMETERS AckDelete(bool done) => CF_OPERATION_PARAMETERS.Create<CF_OPERATION_PARAMETERS.ACKDELETE>(new()
    { CompletionStatus = done ? NTStatus.STATUS_SUCCESS : NTStatus.STATUS_UNSUCCESSFUL });

    private static CF_OPERATION_PARAMETERS AckRename(bool done) => CF_OPERATION_PARAMETERS.Create<CF_OPERATION_PARAMETERS.ACKRENAME>(new()
    { CompletionStatus = done ? NTStatus.STATUS_SUCCESS : NTStatus.STATUS_UNSUCCESSFUL });

    /// <summary>
    /// False when Windows supplied no process info; otherwise it compares the requesting process's
    /// id with this process's id.
    /// </summary>
    private static bool IsOurs(in CF_CALLBACK_INFO info) =>
        info.ProcessInfo != 0 && Marshal.PtrToStructure<CF_PROCESS_INFO>(info.ProcessInfo).ProcessId == Environment.ProcessId;

    // Deleting something already gone is a success, not an error.
    private static bool Gone(EngineException error) =>
        error.Message.Contains("not found", StringComparison.OrdinalIgnoreCase)
        || error.Message.Contains("no such file", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Folders are purged recursively and files deleted, each within the callback time limit. "Not
    /// found" errors are swallowed; every other engine error propagates.
    /// </summary>
    public async Task RemoveRemote(string path, bool isDir)
    {
        try { if (isDir) await Engine.Call("operations/purge", new { fs = Connection.Fs, remote = path }, timeoutSeconds: CallbackLimit); else await Engine.Call("operations/deletefile", new { fs = Connection.Fs, remote = path }, timeoutSeconds: CallbackLimit); }
        catch (EngineException ex) when (Gone(ex)) { }
    }

    /// <summary>
    /// Runs on the callback thread and blocks until the server answers. Undeletes, the root,
    /// deletes made by this process, and removals started by RemoveLocal are acknowledged without a
    /// server call, so removing a remotely deleted item locally does not echo back to the server. A
    /// failed server delete is acknowledged with STATUS_UNSUCCESSFUL and reported in Status.
    /// </summary>
    private void Delete(in CF_CALLBACK_INFO info, in CF_CALLBACK_PARAMETERS parameters)
    {
        var path = PathOf(info);
        var op = Operation(info, CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_DELETE);
        var isDir = parameters.Delete.Flags.HasFlag(CF_CALLBACK_DELETE_FLAGS.CF_CALLBACK_DELETE_FLAG_IS_DIRECTORY);
        // An undelete needs nothing from the server.
        if (((uint)parameters.Delete.Flags & UndeleteFlag) != 0)
        {
            Ack(op, AckDelete(true));
            return;
        }
        // removingLocally holds relative paths, the same form PathOf returns, so the lookup
        // matches what RemoveLocal recorded.
        if (path == "" || IsOurs(info) || removingLocally.ContainsKey(path)) { Ack(op, AckDelete(true)); return; }
        try
        {
            RemoveRemote(path, isDir).GetAwaiter().GetResult();
            Ack(op, AckDelete(true));
        }
        catch (Exception ex)
        {
            AppPaths.Write("could not delete " + path + ": " + ex.Message);
            Status = Localizer.Translate("Couldn't delete {0}.", Path.GetFileName(path));
            Ack(op, AckDelete(false));
        }
    }

    // A move out of the drive deletes on the server; a move within it moves
    // there too. Either way the rename is acknowledged exactly once.
    private void Rename(in CF_CALLBACK_INFO info, in CF_CALLBACK_PARAMETERS parameters)
    {
        var from = PathOf(info);
        var flags = parameters.Rename.Flags;
        var targetPath = parameters.Rename.TargetPath;
        var op = Operation(info, CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_RENAME);
        var isDir = flags.HasFlag(CF_CALLBACK_RENAME_FLAGS.CF_CALLBACK_RENAME_FLAG_IS_DIRECTORY);
        try
        {
            // A rename whose source is outside the drive, or is the root, is acknowledged without
            // a server call; a move into the drive is left to the watcher, which queues the new
            // path for upload.
            if (flags.HasFlag(CF_CALLBACK_RENAME_FLAGS.CF_CALLBACK_RENAME_FLAG_SOURCE_IN_SCOPE) && from != "")
            {
                if (!Inside(targetPath)) RemoveRemote(from, isDir).GetAwaiter().GetResult();
                else
                {
                    var to = Relative(targetPath);
                    // Renaming to a local-only name leaves the server as it is.
                    if (!IsLocalOnly(Path.GetFileName(to)))
                    {
                        // Folders go through MoveFolder; files are moved directly with movefile,
                        // within the callback time limit.
                        if (isDir) MoveFolder(from, to).GetAwaiter().GetResult();
                        else Engine.Call("operations/movefile", new { srcFs = Connection.Fs, srcRemote = from, dstFs = Connection.Fs, dstRemote = to }, timeoutSeconds: CallbackLimit).GetAwaiter().GetResult();
                    }
                }
            }

            Ack(op, AckRename(true));
        }
        catch (Exception ex)
        {
            AppPaths.Write("could not move " + from + ": " + ex.Message);
            Status = Localizer.Translate("Couldn't move {0}.", Path.GetFileName(from));
            Ack(op, AckRename(false));
        }
    }

    // Moves a folder's contents, makes sure the destination exists, and then
    // removes the source unless a change of case alone left it in place.
    public async Task MoveFolder(string from, string to)
    {
        await Engine.Call("sync/move", new { srcFs = Connection.FsAt(from), dstFs = Connection.FsAt(to), deleteEmptySrcDirs = true, createEmptySrcDirs = true }, timeoutSeconds: CallbackLimit);
        try { await Engine.Call("fscache/clear", new { }); } catch (EngineException) { }
        var destination = await Engine.Call("operations/stat", new { fs = Connection.Fs, remote = to });
        if (!destination.TryGetProperty("item", out var item) || item.ValueKind != JsonValueKind.Object)
            await Engine.Call("operations/mkdir", new { fs = Connection.Fs, remote = to });
        if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
        {
            var slash = from.LastIndexOf('/');
            var parent = slash < 0 ? "" : from[..slash];
            var old = slash < 0 ? from : from[(slash + 1)..];
            try
            {
                var siblings = await Engine.Call("operations/list", new { fs = Connection.Fs, remote = parent, opt = new { dirsOnly = true } });
                if (!siblings.GetProperty("list").EnumerateArray().Any(e => e.GetProperty("Name").GetString() == old))
                    return;
            }
            catch (EngineException) { return; }
        }
        try { await Engine.Call("operations/rmdirs", new { fs = Connection.Fs, remote = from, leaveRoot = false }); }
        catch (EngineException) { }
    }

    // Leaves behind only what the person put there themselves: in-sync files
    // and folders left empty go, and the root goes if nothing is left in it.
    public void Uninstall()
    {
        // Deletes in-sync files and keeps files that are not in sync. Populated folders are
        // cleared recursively, and any folder, partial or not, is deleted once it has no entries;
        // an unreadable folder or a failed delete is only logged.
        void Clear(string folder)
        {
            string[] entries;
            try { entries = Directory.GetFileSystemEntries(folder); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppPaths.Write("uninstall couldn't read " + folder + ": " + ex.Message);
                return;
            }
            foreach (var path in entries)
            {
                var state = Native.State(path);
                if (state == null) continue;
                try
                {
                    if ((state.Value.Attributes & FileAttributes.Directory) == 0)
                    {
                        if ((state.Value.Reason & ReasonInSync) != 0) File.Delete(path);
                        continue;
                    }
                    if ((state.Value.Reason & ReasonPartial) == 0) Clear(path);
                    if (Directory.GetFileSystemEntries(path).Length == 0) Directory.Delete(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    AppPaths.Write("uninstall: " + ex.Message);
                }
            }
        }

        if (!Directory.Exists(Root)) return;

        // A transient connection answers every listing with nothing, so that
        // walking the folder does not wait on the engine.
        CF_CALLBACK list = (in CF_CALLBACK_INFO info, in CF_CALLBACK_PARAMETERS _) =>
        {
            var send = CF_OPERATION_PARAMETERS.Create(new CF_OPERATION_PARAMETERS.TRANSFERPLACEHOLDERS
            {
                Flags = CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS.CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION,
                CompletionStatus = NTStatus.STATUS_SUCCESS,
            });
            var op = Operation(info, CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_PLACEHOLDERS);
            CfExecute(ref op, ref send);
        };
        CF_CALLBACK_REGISTRATION[] registration =
        {
            new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS, Callback = list },
            CF_CALLBACK_REGISTRATION.CF_CALLBACK_REGISTRATION_END,
        };
        // Only placeholder listing is registered, with full paths. A failed connection is logged,
        // but the walk still goes ahead.
        var connectHr = CfConnectSyncRoot(Root, registration, default, CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH, out var transient);
        if (connectHr.Failed) AppPaths.Write($"uninstall couldn't connect to {Root}: {connectHr}");
        Clear(Root);
        // The letter is removed and the transient connection closed before the sync root is
        // unregistered.
        RemoveLetter();
        if (connectHr.Succeeded) CfDisconnectSyncRoot(transient);
        GC.KeepAlive(list); // the registration has to outlive the connection above

        Windows.Storage.Provider.StorageProviderSyncRootManager.Unregister(RootId);

        // Clears the Hidden attribute that Hide may have set, so anything kept stays visible; Root
        // is deleted only when it is empty.
        File.SetAttributes(Root, FileAttributes.Directory);
        if (Directory.GetFileSystemEntries(Root).Length == 0) Directory.Delete(Root);
    }

    // ---- Server to Explorer ----

    // Every folder that has been shown is relisted on a timer; a bucket is
    // listed whole, and only once its own interval has passed.
    private async Task RefreshLoop(CancellationToken stop)
    {
        // Outside a bucket it waits RefreshMinutes, or one minute when that is 0 and refreshing is
        // off. A bucket is checked every 15 s and relisted once WholeListingInterval has passed.
        // Without a live change feed, that interval is 86400/20000 = 4.32 s per started thousand
        // items, never less than 30 s: 0 items give 30 s, and 120,000 give 518.4 s. With a live
        // feed it is 30 minutes. A failed whole listing is retried on the next 15-second check.
        while (!stop.IsCancellationRequested)
        {
            var minutes = Settings.Shared.RefreshMinutes;
            try { await Task.Delay(Bucket ? TimeSpan.FromSeconds(15) : TimeSpan.FromMinutes(minutes > 0 ? minutes : 1), stop); }
            catch (OperationCanceledException) { break; }
            if (minutes <= 0) continue;
            if (Bucket && DateTime.UtcNow - lastWholeListing < WholeListingInterval) continue;
            await Refresh();
        }
    }

    /// <summary>
    /// The returned task completes at once when another refresh already holds the semaphore.
    /// </summary>
    public Task Refresh() => Task.Run(RefreshFolders);

    /// <summary>
    /// A bucket is merged from its single whole listing. Any other drive gets one listing per
    /// populated, non-search-only folder, depth-first from Root. A full pass clears Problem; the
    /// first failure ends the pass and sets Problem to its message.
    /// </summary>
    private async Task RefreshFolders()
    {
        if (!await refreshing.WaitAsync(0)) return;
        try
        {
            if (Bucket) await RefreshWholeBucket();
            else
            {
                var folders = new Stack<(string Local, string Remote)>();
                folders.Push((Root, ""));
                while (folders.Count > 0)
                {
                    var (local, remote) = folders.Pop();
                    AppPaths.Debug("refreshing " + local);
                    var result = await Engine.Call("operations/list", new { fs = Connection.Fs, remote, opt = new { showHash = true } });
                    foreach (var next in MergeLocked(local, remote, result.GetProperty("list").EnumerateArray())) folders.Push(next);
                }
            }
            Problem = null;
        }
        catch (Exception ex)
        {
            AppPaths.Write("could not refresh " + Connection.Id + ": " + ex.Message);
            Problem = ex.Message;
        }
        finally { refreshing.Release(); }
    }

    private readonly object merging = new();
    /// <summary>
    /// Quick checks, search rounds and refreshes run on separate loops; this lock keeps their
    /// merges from interleaving on the same folders.
    /// </summary>
    private List<(string Local, string Remote)> MergeLocked(string local, string remote, IEnumerable<JsonElement> list) { lock (merging) return Merge(local, remote, list); }

    /// <summary>
    /// Remote items missing locally are batched for Add. Populated, non-search-only local folders
    /// are returned for the caller to descend into. In-sync local files are updated, while files
    /// that are not in sync are left for upload. Local entries whose names the listing lacks are
    /// removed. Names are compared without regard to case, so remote "A.txt" matches local "a.txt".
    /// </summary>
    private List<(string Local, string Remote)> Merge(string local, string remote, IEnumerable<JsonElement> list)
    {
        var folders = new List<(string Local, string Remote)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<JsonElement>();
        foreach (var item in list)
        {
            var name = item.GetProperty("Name").GetString()!;
            seen.Add(name);
            var path = Path.Combine(local, name);
            if (Native.State(path) is not { } state) { missing.Add(item); continue; }
            if ((state.Attributes & FileAttributes.Directory) != 0)
            {
                if ((state.Reason & ReasonPartial) == 0 && !IsSearchOnly(path))
                    folders.Add((path, remote == "" ? name : remote + "/" + name));
            }
            else if ((state.Reason & ReasonInSync) != 0) Update(path, item);
        }
        // All missing items are created in one CfCreatePlaceholders call per folder.
        Add(local, remote, missing);

        // Gone remotely. Local-only names and anything waiting for upload stay.
        foreach (var path in Directory.GetFileSystemEntries(local))
        {
            var name = Path.GetFileName(path);
            // pending holds full local paths, the same form as path here, so a file waiting for
            // upload is not removed.
            if (!seen.Contains(name) && !IsLocalOnly(name) && !pending.ContainsKey(path)) RemoveLocal(path);
        }
        return folders;
    }

    /// <summary>
    /// Each identity is built from the remote folder plus the item name, and the pins are freed
    /// once the native call has returned. A failure is only logged; the items are still missing on
    /// the next merge and are tried again then.
    /// </summary>
    private void Add(string local, string remote, List<JsonElement> items)
    {
        if (items.Count == 0) return;
        var pins = new List<GCHandle>();
        var entries = items.Select(item => Placeholder(item, remote, pins)).ToArray();
        AppPaths.Debug($"adding {items.Count} items to {local}");
        var result = CfCreatePlaceholders(local, entries, (uint)entries.Length, CF_CREATE_FLAGS.CF_CREATE_FLAG_NONE, out var created);
        pins.ForEach(p => p.Free());
        if (result.Failed) AppPaths.Write($"could not add {items.Count} items to {local}: {result}");
    }

    // The size differs or the remote is newer → update. Equal size and the
    // remote is not newer → nothing.
    private void Update(string path, JsonElement item)
    {
        var size = item.GetProperty("Size").GetInt64();
        var modified = ModTime(item);
        var local = new FileInfo(path);
        // Allows 2 s of clock difference. With equal sizes, a remote time of 12:00:01 against a
        // local time of 12:00:00 changes nothing, while 12:00:03 replaces the placeholder with the
        // new size and time. A non-zero result from Native.Replace is logged in hex.
        if (local.Length == size && modified.UtcDateTime <= local.LastWriteTimeUtc.AddSeconds(2)) return;
        AppPaths.Debug($"updating {path}: size {local.Length} to {size}, time {local.LastWriteTimeUtc:O} to {modified.UtcDateTime:O}");
        var result = Native.Replace(path, Metadata(false, size, Stamp(modified)));
        AppPaths.Debug($"updated {path}: 0x{result:X8}");
        if (result != 0) AppPaths.Write($"could not update {path}: 0x{result:X8}");
    }

    /// <summary>
    /// Removes only in-sync items, and a folder only when everything inside it is in sync. The
    /// relative path is recorded in removingLocally for the duration of the delete, so the delete
    /// callback it raises is acknowledged without a server call; the finally block drops the entry
    /// again.
    /// </summary>
    private void RemoveLocal(string path)
    {
        var state = Native.State(path);
        if (state == null || (state.Value.Reason & ReasonInSync) == 0) return;
        var relative = Relative(path);
        var isDir = (state.Value.Attributes & FileAttributes.Directory) != 0;
        // A folder goes only when nothing in it is waiting to be uploaded.
        if (isDir && !AllInSync(path)) return;
        removingLocally[relative] = 0;
        try
        {
            if (isDir) Directory.Delete(path, true);
            else File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppPaths.Write("could not remove " + relative + ": " + ex.Message);
        }
        finally { removingLocally.TryRemove(relative, out _); }
    }

    /// <summary>
    /// A partial folder counts as in sync without being looked inside. Otherwise, any entry with no
    /// state, or not in sync, anywhere below the folder makes the result false.
    /// </summary>
    private static bool AllInSync(string folder)
    {
        var self = Native.State(folder);
        if (self is { Reason: var r } && (r & ReasonPartial) != 0) return true;
        foreach (var path in Directory.GetFileSystemEntries(folder))
        {
            var state = Native.State(path);
            if (state == null || (state.Value.Reason & ReasonInSync) == 0) return false;
            if ((state.Value.Attributes & FileAttributes.Directory) != 0 && !AllInSync(path)) return false;
        }
        return true;
    }

    private async Task KeepBoth(string path, string relative, string name, bool placeholder)
    {
        // The copy is named with the original base name, "conflict from", the machine name and the
        // local time formatted as yyyy-MM-dd HHmm, followed by the original extension.
        var copy = $"{Path.GetFileNameWithoutExtension(name)} (conflict from {Environment.MachineName} {DateTime.Now:yyyy-MM-dd HHmm}){Path.GetExtension(name)}";
        // GetDirectoryName returns backslashes, which are turned back into slashes; for example,
        // "a/b/c.txt" gives "a/b", and a file at the root gives "".
        var folder = Path.GetDirectoryName(relative)?.Replace('\\', '/') ?? "";
        AppPaths.Write(relative + " changed on the server too, keeping both");
        Status = Localizer.Translate("{0} changed in both places. Keeping both.", name);
        var transfer = Transfers.Begin(copy, Connection.DisplayName, upload: true, new FileInfo(path).Length);
        try
        {
            await Engine.RunJob("operations/copyfile", new Dictionary<string, object>
            {
                ["srcFs"] = Path.GetDirectoryName(path)!,
                ["srcRemote"] = name,
                ["dstFs"] = Connection.Fs,
                ["dstRemote"] = folder == "" ? copy : folder + "/" + copy,
            }, transfer);
            transfer.Finish(null);
        }
        catch (Exception ex)
        {
            transfer.Finish(ex);
            throw;
        }
        // The local copy takes on the server's version again.
        var info = await Engine.Call("operations/stat", new { fs = Connection.Fs, remote = relative });
        var item = info.GetProperty("item");
        // A placeholder takes on the server's size and time through Native.Replace, and a failure
        // throws. A file that never was a placeholder is deleted, so the following refresh
        // recreates it from the server.
        if (placeholder)
        {
            var result = Native.Replace(path, Metadata(false, item.GetProperty("Size").GetInt64(), Stamp(ModTime(item))));
            if (result != 0) throw new IOException($"Couldn't update {name}: 0x{result:X8}");
        }
        else File.Delete(path);
        await Refresh();
    }

    /// <summary>
    /// The length and UTC last write time that Upload compares before and after a copy.
    /// </summary>
    private static (long Size, DateTime Modified) Stamp(string path)
    {
        var info = new FileInfo(path);
        return (info.Length, info.LastWriteTimeUtc);
    }
}
