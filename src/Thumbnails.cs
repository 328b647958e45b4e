using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Torvorix;

// Lets the shell show pictures on the drives as their own thumbnails. Windows asks a COM server for a
// thumbnail and this process answers. Each profile gets its own CLSID that the sync roots point at. Three
// reads at a time, so a folder of pictures becomes a queue rather than a storm.
internal static class Thumbnails
{
    /// <summary>
    /// Files above 50 MiB (52,428,800 bytes) are refused, because Read loads the whole file into
    /// one array.
    /// </summary>
    private const long LargestSource = 52_428_800;

    /// <summary>
    /// Every profile needs its own CLSID, so two running profiles never claim the same class: a
    /// named profile's is made from its name.
    /// </summary>
    private static Guid Clsid { get; } = AppPaths.Profile == ""
        ? new Guid("8E4B2C5A-6D1F-4F7E-9A3B-2C7D51E0B614")
        : new Guid(System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes("3F91C7D2-0B6A-4C58-8E21-7A4D96C1F305" + AppPaths.Profile)));
    private static readonly HashSet<string> Images = new(StringComparer.OrdinalIgnoreCase)
    { ".jpg", ".jpeg", ".jfif", ".png", ".gif", ".bmp", ".tif", ".tiff", ".heic", ".heif", ".webp", ".ico" };
    /// <summary>
    /// Every read, local or remote, waits for one of these three slots, so a folder opened in
    /// Explorer turns into a queue of reads.
    /// </summary>
    private static readonly SemaphoreSlim Slots = new(3);

    private const string Manager = @"Software\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager\";

    // FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS: the contents are not on the disk yet.
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    [DllImport("ole32.dll")]
    private static extern int CoRegisterClassObject(ref Guid clsid,
        [MarshalAs(UnmanagedType.IUnknown)] object factory, uint context, uint flags, out uint cookie);

    private const uint ClsctxLocalServer = 0x4, RegclsMultipleUse = 0x1;
    private const int Unavailable = unchecked((int)0x80004005);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint dc, ref BitmapInfoHeader header, uint usage, out nint bits,
        nint section, uint offset);

    private static string ClassKey => $@"Software\Classes\CLSID\{Clsid:B}";

    public static void Start()
    {
        // Where Windows looks for the handler's code, and a thread to keep it running in.
        using (var cls = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ClassKey))
            cls!.SetValue("", "Torvorix Thumbnails");
        // A named profile is passed back as --profile, so the process COM starts serves the same
        // profile's drives.
        using (var srv = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ClassKey + @"\LocalServer32"))
            srv!.SetValue("", "\"" + Environment.ProcessPath + "\""
                + (AppPaths.Profile == "" ? "" : " --profile " + AppPaths.Profile));

        var server = new Thread(() =>
        {
            var clsid = Clsid;
            // COM keeps the factory registered only while this thread lives; MultipleUse lets one
            // factory serve every request.
            int registered = CoRegisterClassObject(ref clsid, new ThumbnailFactory(), ClsctxLocalServer,
                RegclsMultipleUse, out _);
            if (registered != 0) AppPaths.Write($"thumbnails not available: 0x{registered:X8}");
            // The thread sleeps forever so the registration stays alive; IsBackground means it
            // never keeps the process from exiting.
            Thread.Sleep(Timeout.Infinite);
        }) { IsBackground = true, Name = "Thumbnails" };
        // An MTA thread lets COM call the handler from its own pool, so one slow thumbnail does
        // not hold up the others.
        server.SetApartmentState(ApartmentState.MTA);
        server.Start();
    }

    // Points a sync root, registered under either hive, at this handler.
    public static void Attach(string rootId)
    {
        // The machine hive is tried first; a root found in neither hive is skipped silently.
        using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Manager + rootId, true)
            ?? Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Manager + rootId, true);
        root?.SetValue("ThumbnailProvider", Clsid.ToString("B").ToUpperInvariant(),
            Microsoft.Win32.RegistryValueKind.String);
    }

    /// <summary>
    /// Only the class key is deleted; ThumbnailProvider values written by Attach stay under the
    /// sync roots.
    /// </summary>
    public static void Remove() => Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(ClassKey, false);

    // Reads the source itself and decodes it small.
    public static nint Make(string path, int size)
    {
        // Refusals go back to the shell as E_FAIL, so it falls back to its usual icon.
        if (!Images.Contains(Path.GetExtension(path))) throw new COMException("Not an image", Unavailable);
        var info = new FileInfo(path);
        if (info.Length > LargestSource) throw new COMException("Too large", Unavailable);
        // The shell calls GetThumbnail synchronously, so the async read is waited on here on the
        // COM thread.
        byte[] bytes = Read(path, info).GetAwaiter().GetResult();
        return Bitmap(Scaled(bytes, size));
    }

    private static async Task<byte[]> Read(string path, FileInfo info)
    {
        await Slots.WaitAsync();
        try
        {
            // A file already on disk is read straight off it; only a placeholder goes to the
            // remote connection, so reading it never triggers a recall.
            if (!info.Attributes.HasFlag(RecallOnDataAccess)) return await File.ReadAllBytesAsync(path);
            (Drive drive, string remote) = await Locate(path);
            using var stream = await Engine.Open(drive.Connection.Fs, remote, 0, info.Length);
            // The (int) cast is within range because Make has already capped the length at 50 MiB.
            using var memory = new MemoryStream((int)info.Length);
            await stream.CopyToAsync(memory);
            return memory.ToArray();
        }
        finally { Slots.Release(); }
    }

    // The shell asks about every picture in the place as soon as the folder opens, sometimes before the
    // drive has finished coming up. Locate waits for it rather than failing.
    private static async Task<(Drive, string)> Locate(string path)
    {
        // 40 tries, 500 ms apart, give the drive about 20 seconds to connect before the thumbnail
        // is refused.
        for (int attempt = 0; attempt < 40; attempt++)
        {
            // Drives belongs to the UI thread, so the lookup is marshalled through the dispatcher.
            var drive = Application.Current.Dispatcher.Invoke(() =>
                App.Current.Drives.FirstOrDefault(d => d.Holds(path)));
            if (drive != null && drive.IsConnected) return (drive, drive.RemotePath(path));
            await Task.Delay(500);
        }
        throw new COMException("Drive isn't open", Unavailable);
    }

    // EXIF carries the turn as a single number; an unlabelled file passes through unchanged.
    private static BitmapSource Scaled(byte[] bytes, int size)
    {
        using var stream = new MemoryStream(bytes);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        BitmapFrame frame = decoder.Frames[0];
        // Only shrinks, never enlarges: a 4000×3000 photo asked for at 256 gets scale 0.064,
        // giving 256×192, while a 100×80 icon stays 100×80.
        double scale = Math.Min(1.0, (double)size / Math.Max(frame.PixelWidth, frame.PixelHeight));

        var corrections = new TransformGroup();
        corrections.Children.Add(new ScaleTransform(scale, scale));
        (int turn, bool mirrored) = Orientation(frame);
        // The turn comes before the mirror, as the table pairs them, because the group applies its
        // children in order.
        if (turn != 0) corrections.Children.Add(new RotateTransform(turn));
        if (mirrored) corrections.Children.Add(new ScaleTransform(-1, 1));

        // Bgra32 matches the 32-bit top-down DIB that Bitmap copies into, four bytes per pixel.
        var source = new FormatConvertedBitmap(new TransformedBitmap(frame, corrections), PixelFormats.Bgra32,
            null, 0);
        // Freezing lets the bitmap be read from a thread other than the one that built it.
        source.Freeze();
        return source;
    }

    private static (int Turn, bool Mirrored) Orientation(BitmapFrame frame)
    {
        try
        {
            // Orientation values 2 to 8 map to a turn and an optional mirror; 1 and anything
            // outside that range leave the image as it is.
            if (frame.Metadata is BitmapMetadata exif
                && exif.GetQuery(@"System.Photo.Orientation") is ushort orientation)
                return orientation switch
                {
                    <= 1 => (0, false),
                    2 => (0, true),
                    3 => (180, false),
                    4 => (180, true),
                    5 => (90, true),
                    6 => (90, false),
                    7 => (270, true),
                    8 => (270, false),
                    _ => (0, false),
                };
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException) { }
        return (0, false);
    }

    // A top-down DIB keeps the rows the right way round.
    private static nint Bitmap(BitmapSource image)
    {
        var header = new BitmapInfoHeader
        {
            Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
            Width = image.PixelWidth,
            Height = -image.PixelHeight,
            Planes = 1,
            BitCount = 32,
        };
        nint handle = CreateDIBSection(nint.Zero, ref header, 0, out nint bits, nint.Zero, 0);
        if (handle == nint.Zero) throw new COMException("No bitmap", Unavailable);
        // Width × 4 with no padding, which is exact because 32-bit DIB rows are always 4-byte
        // aligned.
        int stride = image.PixelWidth * 4;
        // The pixels are written straight into the section's memory; the shell takes ownership of
        // the returned handle.
        image.CopyPixels(Int32Rect.Empty, bits, stride * image.PixelHeight, stride);
        return handle;
    }

    // BITMAPINFOHEADER, by hand rather than pulling in the whole of GDI's headers for one call.
    private struct BitmapInfoHeader
    {
        public uint Size;
        public int Width, Height;
        public ushort Planes, BitCount;
        public uint Compression, SizeImage;
        public int XPelsPerMeter, YPelsPerMeter;
        public uint ClrUsed, ClrImportant;
    }
}

// The thing Explorer actually talks to.
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
internal sealed class ThumbnailFactory : IClassFactory
{
    private const int NoAggregation = unchecked((int)0x80040110);

    public int CreateInstance(nint outer, ref Guid interfaceId, out nint instance)
    {
        instance = nint.Zero;
        // Aggregation is not supported, so any outer object is refused with CLASS_E_NOAGGREGATION.
        if (outer != nint.Zero) return NoAggregation;
        // Going through IUnknown rather than handing back a managed reference lets any interface be asked for.
        nint unknown = Marshal.GetIUnknownForObject(new ThumbnailHandler());
        try { return Marshal.QueryInterface(unknown, in interfaceId, out instance); }
        finally { Marshal.Release(unknown); }
    }

    /// <summary>
    /// The lock is ignored, because the server thread keeps the registration alive for as long as
    /// the process runs.
    /// </summary>
    public int LockServer(bool locked) => 0;
}

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
internal sealed class ThumbnailHandler : IInitializeWithItem, IThumbnailProvider
{
    private const uint FileSystemPath = 0x80058000;
    /// <summary>
    /// WTSAT_ARGB: the shell keeps the alpha channel, so transparent PNGs and icons stay
    /// transparent.
    /// </summary>
    private const int ArgbAlpha = 2;

    private string path = "";

    public void Initialize(IShellItem item, uint mode)
    {
        // Only a file-system path works here; an item without one fails Initialize and gets no
        // thumbnail.
        Marshal.ThrowExceptionForHR(item.GetDisplayName(FileSystemPath, out path));
    }

    public void GetThumbnail(uint size, out nint bitmap, out int alpha)
    {
        try
        {
            bitmap = Thumbnails.Make(path, (int)size);
            alpha = ArgbAlpha;
            AppPaths.Debug($"thumbnail made for {Path.GetFileName(path)}");
        }
        catch (Exception ex)
        {
            AppPaths.Debug($"no thumbnail for {Path.GetFileName(path)}: {ex.Message}");
            // The exception is rethrown so COM hands its HRESULT back to the shell.
            throw;
        }
    }
}
