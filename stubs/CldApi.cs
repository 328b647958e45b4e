// Stand-in for the Vanara.PInvoke.CldApi package, which no registry here serves: the Cloud Files
// API (cldapi.dll) as Drive.cs and Native.cs call it, and nothing more. The layouts follow
// Microsoft's documentation of cfapi.h; the calls go to Windows' own cldapi.dll, so this only
// runs on Windows.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static Vanara.PInvoke.Kernel32;

namespace Vanara.PInvoke;

public static class CldApi
{
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate void CF_CALLBACK(in CF_CALLBACK_INFO CallbackInfo, in CF_CALLBACK_PARAMETERS CallbackParameters);

    public enum CF_CALLBACK_TYPE : uint
    {
        CF_CALLBACK_TYPE_FETCH_DATA = 0,
        CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS = 3,
        CF_CALLBACK_TYPE_NOTIFY_DELETE = 9,
        CF_CALLBACK_TYPE_NOTIFY_RENAME = 11,
        CF_CALLBACK_TYPE_NONE = 0xffffffff,
    }

    [Flags]
    public enum CF_CONNECT_FLAGS : uint
    {
        CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO = 0x2,
        CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH = 0x4,
    }

    [Flags]
    public enum CF_CALLBACK_DELETE_FLAGS : uint
    {
        CF_CALLBACK_DELETE_FLAG_IS_DIRECTORY = 0x1,
    }

    [Flags]
    public enum CF_CALLBACK_RENAME_FLAGS : uint
    {
        CF_CALLBACK_RENAME_FLAG_IS_DIRECTORY = 0x1,
        CF_CALLBACK_RENAME_FLAG_SOURCE_IN_SCOPE = 0x2,
    }

    public enum CF_OPERATION_TYPE : uint
    {
        CF_OPERATION_TYPE_TRANSFER_DATA = 0,
        CF_OPERATION_TYPE_TRANSFER_PLACEHOLDERS = 4,
        CF_OPERATION_TYPE_ACK_DELETE = 6,
        CF_OPERATION_TYPE_ACK_RENAME = 7,
    }

    [Flags]
    public enum CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS : uint
    {
        CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION = 0x2,
    }

    [Flags]
    public enum CF_PLACEHOLDER_CREATE_FLAGS : uint
    {
        CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC = 0x2,
    }

    public enum CF_CREATE_FLAGS : uint
    {
        CF_CREATE_FLAG_NONE = 0,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_CONNECTION_KEY
    {
        private long Internal;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_CALLBACK_REGISTRATION
    {
        public CF_CALLBACK_TYPE Type;
        public CF_CALLBACK? Callback;

        /// <summary>The entry that ends a callback table.</summary>
        public static readonly CF_CALLBACK_REGISTRATION CF_CALLBACK_REGISTRATION_END =
            new() { Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE };
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_CALLBACK_INFO
    {
        private uint StructSize;
        public CF_CONNECTION_KEY ConnectionKey;
        private nint CallbackContext, VolumeGuidName, VolumeDosName;
        private uint VolumeSerialNumber;
        private long SyncRootFileId;
        private nint SyncRootIdentity;
        private uint SyncRootIdentityLength;
        private long FileId, FileSize;
        private nint FileIdentity;
        private uint FileIdentityLength;
        private nint normalizedPath;
        public long TransferKey;
        private byte PriorityHint;
        private nint CorrelationVector;
        /// <summary>A CF_PROCESS_INFO, or 0 unless the connection asked for process information.</summary>
        public nint ProcessInfo;
        private long RequestKey;

        /// <summary>The item's path on its volume, without the drive letter.</summary>
        public readonly string NormalizedPath => Marshal.PtrToStringUni(normalizedPath) ?? "";
    }

    /// <summary>The start of CF_PROCESS_INFO, as far as the process id.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_PROCESS_INFO
    {
        private uint StructSize;
        public uint ProcessId;
    }

    /// <summary>Parameters of a callback: the size, then a union at offset 8 of which the
    /// callback's own member is filled.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct CF_CALLBACK_PARAMETERS
    {
        [FieldOffset(0)] private uint ParamSize;
        [FieldOffset(8)] public FETCHDATA FetchData;
        [FieldOffset(8)] public DELETE Delete;
        [FieldOffset(8)] public RENAME Rename;

        [StructLayout(LayoutKind.Sequential)]
        public struct FETCHDATA
        {
            private uint Flags;
            public long RequiredFileOffset;
            public long RequiredLength;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DELETE
        {
            public CF_CALLBACK_DELETE_FLAGS Flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RENAME
        {
            public CF_CALLBACK_RENAME_FLAGS Flags;
            private nint targetPath;

            /// <summary>The full path the item is moved to.</summary>
            public readonly string TargetPath => Marshal.PtrToStringUni(targetPath) ?? "";
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_OPERATION_INFO
    {
        public uint StructSize;
        public CF_OPERATION_TYPE Type;
        public CF_CONNECTION_KEY ConnectionKey;
        public long TransferKey;
        private nint CorrelationVector;
        private nint SyncStatus;
        private long RequestKey;
    }

    /// <summary>Parameters of an operation: the size of what is filled, then a union at offset 8.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct CF_OPERATION_PARAMETERS
    {
        [FieldOffset(0)] private uint ParamSize;
        [FieldOffset(8)] private TRANSFERDATA TransferData;
        [FieldOffset(8)] private TRANSFERPLACEHOLDERS TransferPlaceholders;
        [FieldOffset(8)] private ACKDELETE AckDelete;
        [FieldOffset(8)] private ACKRENAME AckRename;

        /// <summary>The parameters for one operation, sized as CF_SIZE_OF_OP_PARAM sizes them.</summary>
        public static CF_OPERATION_PARAMETERS Create<T>(T parameters) where T : unmanaged
        {
            var result = new CF_OPERATION_PARAMETERS { ParamSize = (uint)(8 + Unsafe.SizeOf<T>()) };
            Unsafe.As<byte, T>(ref Unsafe.AddByteOffset(ref Unsafe.As<CF_OPERATION_PARAMETERS, byte>(ref result), 8)) = parameters;
            return result;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TRANSFERDATA
        {
            private uint Flags;
            public NTStatus CompletionStatus;
            public nint Buffer;
            public long Offset;
            public long Length;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TRANSFERPLACEHOLDERS
        {
            public CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS Flags;
            public NTStatus CompletionStatus;
            public long PlaceholderTotalCount;
            public nint PlaceholderArray;
            public uint PlaceholderCount;
            private uint EntriesProcessed;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ACKDELETE
        {
            private uint Flags;
            public NTStatus CompletionStatus;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ACKRENAME
        {
            private uint Flags;
            public NTStatus CompletionStatus;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_FS_METADATA
    {
        public FILE_BASIC_INFO BasicInfo;
        public long FileSize;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CF_PLACEHOLDER_CREATE_INFO
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string RelativeFileName;
        public CF_FS_METADATA FsMetadata;
        public nint FileIdentity;
        public uint FileIdentityLength;
        public CF_PLACEHOLDER_CREATE_FLAGS Flags;
        private HRESULT Result;
        private long CreateUsn;
    }

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    public static extern HRESULT CfConnectSyncRoot(string SyncRootPath,
        [In] CF_CALLBACK_REGISTRATION[] CallbackTable, nint CallbackContext, CF_CONNECT_FLAGS ConnectFlags,
        out CF_CONNECTION_KEY ConnectionKey);

    [DllImport("cldapi.dll")]
    public static extern HRESULT CfDisconnectSyncRoot(CF_CONNECTION_KEY ConnectionKey);

    [DllImport("cldapi.dll")]
    public static extern HRESULT CfExecute(ref CF_OPERATION_INFO OpInfo, ref CF_OPERATION_PARAMETERS OpParams);

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    public static extern HRESULT CfCreatePlaceholders(string BaseDirectoryPath,
        [In, Out] CF_PLACEHOLDER_CREATE_INFO[] PlaceholderArray, uint PlaceholderCount, CF_CREATE_FLAGS CreateFlags,
        out uint EntriesProcessed);
}
