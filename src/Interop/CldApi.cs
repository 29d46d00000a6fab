/*
 * Declares the P/Invoke signatures, constants, structs and enums for the Windows Cloud Filter API
 * in cldapi.dll. Most extern functions return an HRESULT as int, so failure shows up as a negative
 * value rather than an exception. Connecting a sync root takes a callback table and yields a
 * CF_CONNECTION_KEY, which later operations and the disconnect reuse. Per-file work goes through a
 * protected handle: CfOpenFileWithOplock opens it, CfGetWin32HandleFromProtectedHandle gives a
 * Win32 handle for conversion or in-sync marking, and CfCloseHandle releases it.
 */
using System;
using System.Runtime.InteropServices;

namespace QuadeNia.Interop
{
    // P/Invoke de cldapi.dll (Cloud Filter API): la parte que usa la carpeta de nube.
    public static class CldApi
    {
        public const string Dll = "cldapi.dll";

        /// <summary>
        /// Standard Win32 attribute bits for FILE_BASIC_INFO.FileAttributes; they combine with OR,
        /// so a read-only directory is 0x10 | 0x1 = 0x11.
        /// </summary>
        public const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        public const uint FILE_ATTRIBUTE_NORMAL = 0x80;
        public const uint FILE_ATTRIBUTE_READONLY = 0x1;

        /// <summary>
        /// Terminator for the callback table: CfConnectSyncRoot reads registrations until it
        /// reaches an entry of this type, so the array must end with one.
        /// </summary>
        public const CF_CALLBACK_TYPE CF_CALLBACK_TYPE_NONE = CF_CALLBACK_TYPE.NONE;

        /// <summary>
        /// The delegates in callbackTable become native function pointers that the API calls after
        /// this returns, so the caller must keep those delegate instances referenced for as long as
        /// the connection lasts.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int CfConnectSyncRoot(
            [MarshalAs(UnmanagedType.LPWStr)] string syncRootPath,
            [In] CF_CALLBACK_REGISTRATION[] callbackTable,
            nint callbackContext,
            CF_CONNECT_FLAGS connectFlags,
            out CF_CONNECTION_KEY connectionKey);

        [DllImport(Dll, SetLastError = true)]
        public static extern int CfDisconnectSyncRoot(CF_CONNECTION_KEY connectionKey);

        /// <summary>
        /// In and Out so that each entry's Result and CreateUsn, written by the API, are copied
        /// back into the managed array; entriesProcessed can be lower than placeholderCount when
        /// the call fails partway.
        /// </summary>
        [DllImport(Dll, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int CfCreatePlaceholders(
            [MarshalAs(UnmanagedType.LPWStr)] string baseDirectoryPath,
            [In, Out] CF_PLACEHOLDER_CREATE_INFO[] placeholderArray,
            uint placeholderCount,
            uint createFlags,
            out uint entriesProcessed);

        /// <summary>
        /// Both arguments are raw pointers: a CF_OPERATION_INFO and its matching parameter block
        /// must already be in unmanaged memory and stay valid during the call.
        /// </summary>
        [DllImport(Dll, SetLastError = true)]
        public static extern int CfExecute(nint opInfo, nint opParameters);

        [DllImport(Dll, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern int CfOpenFileWithOplock(
            [MarshalAs(UnmanagedType.LPWStr)] string filePath,
            CF_OPEN_FILE_FLAGS flags,
            out nint protectedHandle);

        [DllImport(Dll, ExactSpelling = true)]
        public static extern void CfCloseHandle(nint fileHandle);

        /// <summary>
        /// The returned Win32 handle belongs to the protected handle and is only usable while that
        /// handle is open.
        /// </summary>
        [DllImport(Dll, ExactSpelling = true)]
        public static extern nint CfGetWin32HandleFromProtectedHandle(nint protectedHandle);

        /// <summary>
        /// convertUsn and overlapped are raw pointers that can be passed as zero to skip them.
        /// </summary>
        [DllImport(Dll, ExactSpelling = true)]
        public static extern int CfConvertToPlaceholder(
            nint fileHandle,
            nint fileIdentity,
            uint fileIdentityLength,
            CF_CONVERT_FLAGS convertFlags,
            nint convertUsn,
            nint overlapped);

        [DllImport(Dll, ExactSpelling = true)]
        public static extern int CfSetInSyncState(
            nint fileHandle,
            CF_IN_SYNC_STATE inSyncState,
            uint inSyncFlags,
            nint inSyncUsn);

        /// <summary>
        /// Both pointers refer to API-owned memory that is valid only during the call, so a
        /// callback copies out what it needs, for example into CF_CALLBACK_INFO.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CF_CALLBACK(nint callbackInfo, nint callbackParameters);

        /// <summary>
        /// The field order must match the native struct, because it is read directly from
        /// callbackInfo; ConnectionKey, TransferKey and RequestKey are the values echoed into
        /// CF_OPERATION_INFO when answering through CfExecute.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CF_CALLBACK_INFO
        {
            public uint StructSize;
            public CF_CONNECTION_KEY ConnectionKey;
            public nint CallbackContext;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string VolumeGuidName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string VolumeDosName;
            public uint VolumeSerialNumber;
            public long SyncRootFileId;
            public nint SyncRootIdentity;
            public uint SyncRootIdentityLength;
            public long FileId;
            public long FileSize;
            public nint FileIdentity;
            public uint FileIdentityLength;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string NormalizedPath;
            public long TransferKey;
            public byte PriorityHint;
            public nint CorrelationVector;
            public nint ProcessInfo;
            public long RequestKey;
        }

        public struct CF_CALLBACK_REGISTRATION
        {
            public CF_CALLBACK_TYPE Type;
            public CF_CALLBACK Callback;
        }

        public enum CF_CALLBACK_TYPE : uint
        {
            FETCH_DATA = 0,
            VALIDATE_DATA = 1,
            CANCEL_FETCH_DATA = 2,
            FETCH_PLACEHOLDERS = 3,
            CANCEL_FETCH_PLACEHOLDERS = 4,
            NOTIFY_FILE_OPEN_COMPLETION = 5,
            NOTIFY_FILE_CLOSE_COMPLETION = 6,
            NOTIFY_DEHYDRATE = 7,
            NOTIFY_DEHYDRATE_COMPLETION = 8,
            NOTIFY_DELETE = 9,
            NOTIFY_DELETE_COMPLETION = 10,
            NOTIFY_RENAME = 11,
            NOTIFY_RENAME_COMPLETION = 12,
            NONE = 0xFFFFFFFF,
        }

        /// <summary>
        /// Opaque value from CfConnectSyncRoot that is only handed back to the API.
        /// </summary>
        public struct CF_CONNECTION_KEY
        {
            public long Internal;
        }

        public enum CF_CONNECT_FLAGS : uint
        {
            NONE = 0,
            REQUIRE_PROCESS_INFO = 2,
            REQUIRE_FULL_FILE_PATH = 4,
        }

        [Flags]
        public enum CF_CONVERT_FLAGS : uint
        {
            NONE = 0,
            MARK_IN_SYNC = 1,
            DEHYDRATE = 2,
            ENABLE_ON_DEMAND_POPULATION = 4,
        }

        public struct CF_FS_METADATA
        {
            public FILE_BASIC_INFO BasicInfo;
            public long FileSize;
        }

        public enum CF_IN_SYNC_STATE : uint
        {
            NOT_IN_SYNC = 0,
            IN_SYNC = 1,
        }

        [Flags]
        public enum CF_OPEN_FILE_FLAGS : uint
        {
            NONE = 0,
            EXCLUSIVE = 1,
            WRITE_ACCESS = 2,
            DELETE_ACCESS = 4,
            FOREGROUND = 8,
        }

        /// <summary>
        /// StructSize must hold Marshal.SizeOf of this struct before it goes to CfExecute.
        /// </summary>
        public struct CF_OPERATION_INFO
        {
            public uint StructSize;
            public CF_OPERATION_TYPE Type;
            public CF_CONNECTION_KEY ConnectionKey;
            public long TransferKey;
            public nint CorrelationVector;
            public nint SyncStatus;
            public long RequestKey;
        }

        public enum CF_OPERATION_TYPE : uint
        {
            TRANSFER_DATA = 0,
            RETRIEVE_DATA = 1,
            ACK_DATA = 2,
            RESTART_HYDRATION = 3,
            TRANSFER_PLACEHOLDERS = 4,
            ACK_DEHYDRATE = 5,
            ACK_DELETE = 6,
            ACK_RENAME = 7,
        }

        [Flags]
        public enum CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS : uint
        {
            NONE = 0,
            DISABLE_ON_DEMAND_POPULATION = 2,
        }

        [Flags]
        public enum CF_PLACEHOLDER_CREATE_FLAGS : uint
        {
            NONE = 0,
            DISABLE_ON_DEMAND_POPULATION = 1,
            MARK_IN_SYNC = 2,
            SUPERSEDE = 4,
        }

        /// <summary>
        /// RelativeFileName is relative to the base directory given to CfCreatePlaceholders, and
        /// Result receives that entry's HRESULT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CF_PLACEHOLDER_CREATE_INFO
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string RelativeFileName;
            public CF_FS_METADATA FsMetadata;
            public nint FileIdentity;
            public uint FileIdentityLength;
            public CF_PLACEHOLDER_CREATE_FLAGS Flags;
            public int Result;
            public long CreateUsn;
        }

        /// <summary>
        /// Times are in FILETIME units (100-ns ticks since 1601 UTC), the values
        /// DateTime.ToFileTimeUtc produces.
        /// </summary>
        public struct FILE_BASIC_INFO
        {
            public long CreationTime;
            public long LastAccessTime;
            public long LastWriteTime;
            public long ChangeTime;
            public uint FileAttributes;
        }
    }
}
