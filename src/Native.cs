using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;

namespace Torvorix;

/// <summary>
/// The parts of Windows's Cloud Files API Torvorix calls directly.
/// Vanara supplies the metadata structure; the calls themselves are declared here.
/// </summary>
internal static class Native
{
    /// <summary>Placeholder states, as CfGetPlaceholderStateFromAttributeTag reports them.</summary>
    public const uint Placeholder = 0x00000001;
    /// <summary>
    /// These are bit flags; callers test them with &amp; against the state returned by State().
    /// </summary>
    public const uint InSync = 0x00000008;
    public const uint Partial = 0x00000010;

    /// FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS
    public const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

    /// <summary>
    /// Access, share and disposition values are the CreateFileW constants; ShareAll is read, write
    /// and delete sharing combined.
    /// </summary>
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint ShareAll = 1 | 2 | 4;
    private const uint OpenExisting = 3;
    /// <summary>
    /// Needed to open a directory handle at all, which MarkPopulated relies on.
    /// </summary>
    private const uint BackupSemantics = 0x02000000;
    private const int SharingViolation = 32;

    /// CF_CONVERT_FLAG_MARK_IN_SYNC
    private const uint ConvertMarkInSync = 0x00000001;
    /// <summary>
    /// CF_UPDATE_FLAG values, combined in Replace.
    /// </summary>
    private const uint UpdateMarkInSync = 0x00000002;
    private const uint UpdateDehydrate = 0x00000004;

    /// DefineDosDeviceW: the name is the folder itself, not a new meaning for it.
    private const uint RawTarget = 0x00000001;
    /// <summary>
    /// Together with RawTarget, removes only the definition whose target matches exactly, leaving
    /// any other mapping on the letter in place.
    /// </summary>
    private const uint RemoveDefinition = 0x00000002;
    private const uint ExactMatch = 0x00000004;

    /// <summary>
    /// Mirrors WIN32_FIND_DATAW; field order and sizes must stay as they are, since the marshaller
    /// fills it by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
    private struct FindData
    {
        public uint Attributes;
        public long Created, Accessed, Written;
        public uint SizeHigh, SizeLow;
        /// <summary>
        /// For a reparse point, Tag holds the reparse tag; State() reads it only then.
        /// </summary>
        public uint Tag, Reserved;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string Alternate;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint FindFirstFileW(string path, out FindData data);

    [DllImport("kernel32.dll")]
    private static extern bool FindClose(nint handle);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("cldapi.dll")] private static extern uint CfGetPlaceholderStateFromAttributeTag(uint attributes, uint tag);
    [DllImport("cldapi.dll")]
    private static extern int CfConvertToPlaceholder(
        SafeFileHandle file, byte[] identity, uint length, uint flags, out long usn, nint overlapped);
    [DllImport("cldapi.dll")] private static extern int CfSetInSyncState(SafeFileHandle file, int state, uint flags, nint usn);
    [DllImport("cldapi.dll")]
    private static extern int CfUpdatePlaceholder(
        SafeFileHandle file, in CF_FS_METADATA metadata, nint identity, uint length,
        nint ranges, uint count, uint flags, nint usn, nint overlapped);
    /// <summary>
    /// Same entry point declared again with metadata as a pointer, so a null can be passed when
    /// only flags change.
    /// </summary>
    [DllImport("cldapi.dll", EntryPoint = "CfUpdatePlaceholder")]
    private static extern int CfUpdatePlaceholderFlags(
        SafeFileHandle file, nint metadata, nint identity, uint length,
        nint ranges, uint count, uint flags, nint usn, nint overlapped);

    /// <summary>
    /// Lets this process see placeholders as placeholders (mode 2,
    /// PHCM_EXPOSE_PLACEHOLDERS).
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern byte RtlSetProcessPlaceholderCompatibilityMode(byte mode);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool DefineDosDeviceW(uint flags, string device, string path);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint QueryDosDeviceW(string device, StringBuilder target, int size);

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    public static bool MapDrive(string letter, string folder)
    {
        // Ours already? Nothing to do.
        if (MappedTo(letter, folder) is not null) return true;

        // A real drive owns this letter and its contents aren't ours to
        // overwrite - refuse.
        if (Directory.Exists(letter + @":\")) return false;

        // No DDD_NO_BROADCAST_SYSTEM: the shell learns about a new drive from
        // the system's device-change broadcast.
        return DefineDosDeviceW(0, letter + ":", folder);
    }

    /// <summary>What a drive letter currently points at, if that's our own handiwork.</summary>
    private static string? MappedTo(string letter, string folder)
    {
        var buffer = new StringBuilder(1024);
        // A zero return means the letter isn't defined as a DOS device at all.
        if (QueryDosDeviceW(letter + ":", buffer, buffer.Capacity) == 0) return null;
        // Only ever answerable for OUR mappings - never overwrite or remove
        // someone else's drive letter.
        return buffer.ToString().EndsWith(folder, StringComparison.OrdinalIgnoreCase)
            ? buffer.ToString() : null;
    }

    public static void UnmapDrive(string letter, string folder)
    {
        // Only our own mapping is removed, exactly as it is defined.
        string? target = MappedTo(letter, folder);
        // Passing the exact queried target is what ExactMatch needs to find the right definition
        // to remove.
        if (target is not null)
            DefineDosDeviceW(RawTarget | RemoveDefinition | ExactMatch, letter + ":", target);
    }

    /// <summary>Tell the shell something changed, so File Explorer doesn't show a stale copy.</summary>
    public static void NotifyShell() => SHChangeNotify(0x08000000 /* SHCNE_ASSOCCHANGED */, 0, 0, 0);

    /// <summary>
    /// Without this, the process sees placeholders as ordinary files and State() couldn't report
    /// their flags.
    /// </summary>
    public static void ExposePlaceholders() => RtlSetProcessPlaceholderCompatibilityMode(2);

    public static (FileAttributes Attributes, uint Reason)? State(string path)
    {
        nint handle = FindFirstFileW(path, out var data);
        // INVALID_HANDLE_VALUE: the path doesn't exist or can't be read; callers get null rather
        // than an exception.
        if (handle == new nint(-1)) return null;
        FindClose(handle);
        uint tag = (data.Attributes & 0x00000400) != 0 ? data.Tag : 0;   // reparse tag, only when it is a reparse point
        return ((FileAttributes)data.Attributes, CfGetPlaceholderStateFromAttributeTag(data.Attributes, tag));
    }

    /// <summary>Opening fails while something else holds the file, so wait it out briefly.</summary>
    private static SafeFileHandle Open(string path)
    {
        // Up to 21 attempts 250 ms apart, so about five seconds in all before a sharing violation
        // is given up on; any other error fails at once.
        for (int attempt = 0; ; attempt++)
        {
            var handle = CreateFileW(path, GenericRead | GenericWrite, ShareAll, 0, OpenExisting, BackupSemantics, 0);
            if (!handle.IsInvalid) return handle;
            int error = Marshal.GetLastWin32Error();
            if (error != SharingViolation || attempt >= 20)
                throw new IOException($"Couldn't open {path}: error {error}");
            Thread.Sleep(250);
        }
    }

    public static void MarkInSync(string path, byte[] identity, bool placeholder)
    {
        using var handle = Open(path);
        // First pass, convert; anything already a placeholder just gets told it is up to date.
        int result = placeholder
            ? CfSetInSyncState(handle, /* CF_IN_SYNC_STATE_IN_SYNC */ 1, 0, 0)
            : CfConvertToPlaceholder(handle, identity, (uint)identity.Length,
                                     ConvertMarkInSync, out _, 0);
        // Cloud Files calls return HRESULTs, where a negative value is a failure.
        if (result < 0) throw new IOException($"Couldn't mark {path} as saved: 0x{result:X8}");
    }

    /// <summary>
    /// Marks a folder as fully listed, so its contents aren't asked for again.
    /// </summary>
    public static void MarkPopulated(string path)
    {
        using var handle = Open(path);
        // Only the flags argument is set; metadata, identity and ranges are all null, so nothing
        // else about the folder changes.
        int result = CfUpdatePlaceholderFlags(handle, 0, 0, 0, 0, 0,
                                              /* same bit as CF_UPDATE_FLAG_DISABLE_ON_DEMAND_POPULATION */ Partial,
                                              0, 0);
        if (result < 0) throw new IOException($"Couldn't mark {path} as listed: 0x{result:X8}");
    }

    /// <summary>
    /// Swaps the placeholder's own metadata in one go, marking it in sync and
    /// dehydrating it. Returns the raw HRESULT instead of throwing, so the
    /// caller decides what counts as a failure.
    /// </summary>
    public static int Replace(string path, CF_FS_METADATA metadata)
    {
        using var handle = Open(path);
        // Errors are returned rather than thrown, so a failed update still closes the handle and
        // lets the caller judge the HRESULT.
        return CfUpdatePlaceholder(handle, metadata, 0, 0, 0, 0,
                                   UpdateMarkInSync | UpdateDehydrate,
                                   0, 0);
    }
}
