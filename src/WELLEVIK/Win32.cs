/*
 * Gathers the native declarations the file system code calls directly, with the constants and
 * sequential structures they take. A failing call reports false, a zero count or an invalid
 * handle, and every import except GetCurrentProcess and GetCurrentThread keeps the thread's last
 * error, which has to be read with Marshal.GetLastWin32Error or GetHRForLastWin32Error straight
 * after the call, before another native call replaces it. File and search handles come back as
 * SafeHandles that close when disposed; volume search and token handles are plain IntPtr values
 * that are never released automatically. Structure fields mirror the native layouts, so their
 * order and types must not change.
 */
namespace WELLEVIK {
    using System;
    using System.Runtime.InteropServices;
    using System.Text;
    using Microsoft.Win32.SafeHandles;

    /// <summary>
    /// Declarations of the kernel32 and advapi32 functions, structures and constants that
    /// FileSystem, ReparsePoint and Utilities call. The libraries are named without ".dll" so
    /// that Mono's own mapping of "kernel32.dll" does not hide another implementation.
    /// </summary>
    internal static class Win32 {
        #region Constants
        /// <summary>
        /// Sizes cFileName in WIN32_FIND_DATA; longer paths need the wide functions with a "\\?\"
        /// prefix.
        /// </summary>
        public const int MAX_PATH = 260;
        public const int ERROR_FILE_NOT_FOUND = 2;
        /// <summary>
        /// FindNextFileW sets this when a search has no more entries; it marks the normal end, not
        /// a failure.
        /// </summary>
        public const int ERROR_NO_MORE_FILES = 18;
        /// <summary>
        /// AdjustTokenPrivileges returns true even when the token lacks the privilege, and only
        /// this last error shows it.
        /// </summary>
        public const int ERROR_NOT_ALL_ASSIGNED = 1300;
        /// <summary>
        /// FindFirstFileW and FindNextFileW return these two entries in directories, and a walk has
        /// to pass over them to avoid looping on itself or its parent.
        /// </summary>
        public const string FILE_DIRECTORY_SELF = ".";
        public const string FILE_DIRECTORY_UP = "..";
        public const uint SE_PRIVILEGE_ENABLED = 0x00000002;
        /// <summary>
        /// Given to SetThreadPriority for the current thread only, it lowers that thread's disk and
        /// memory priority until the END value restores it.
        /// </summary>
        public const int THREAD_MODE_BACKGROUND_BEGIN = 0x00010000;
        public const int THREAD_MODE_BACKGROUND_END = 0x00020000;
        /// <summary>
        /// Fills an NTFS_VOLUME_DATA_BUFFER and fails on volumes that are not NTFS.
        /// </summary>
        public const uint FSCTL_GET_NTFS_VOLUME_DATA = 0x00090064;
        public const uint FSCTL_SET_REPARSE_POINT = 0x000900A4;
        /// <summary>
        /// GET fills and SET takes a ReparseDataBuffer; both need a handle opened with
        /// OpenReparsePoint and BackupSemantics.
        /// </summary>
        public const uint FSCTL_GET_REPARSE_POINT = 0x000900A8;
        #endregion

        #region Enums
        /// <summary>
        /// Declared uint because GenericRead sets the top bit, which an int enum cannot hold.
        /// </summary>
        [Flags]
        public enum FileAccess : uint {
            None = 0,
            WRITE_DAC = 0x00040000,
            WRITE_OWNER = 0x00080000,
            /// <summary>
            /// Opening with this right requires the caller's token to have the security privilege
            /// enabled, otherwise CreateFileW fails with access denied.
            /// </summary>
            ACCESS_SYSTEM_SECURITY = 0x01000000,
            GenericWrite = 0x40000000,
            GenericRead = 0x80000000,
        }

        [Flags]
        public enum FileShare : uint {
            Read = 0x00000001,
            Write = 0x00000002,
            Delete = 0x00000004,
        }

        public enum CreationDisposition : uint {
            CreateAlways = 2,
            OpenExisting = 3,
            OpenAlways = 4,
        }

        /// <summary>
        /// File attributes, and the flags that CreateFileW takes in the same argument.
        /// </summary>
        [Flags]
        public enum FileAttributes : uint {
            ReadOnly = 0x00000001,
            Hidden = 0x00000002,
            Directory = 0x00000010,
            Archive = 0x00000020,
            Normal = 0x00000080,
            /// <summary>
            /// A file or directory with this attribute carries reparse data, such as a junction or
            /// symbolic link.
            /// </summary>
            ReparsePoint = 0x00000400,
            /// <summary>
            /// Opens the reparse point itself instead of following it to its target.
            /// </summary>
            OpenReparsePoint = 0x00200000,
            /// <summary>
            /// CreateFileW needs this to open a directory handle; it also lets BackupRead and
            /// BackupWrite pass access checks when the backup and restore privileges are enabled.
            /// </summary>
            BackupSemantics = 0x02000000,
            SequentialScan = 0x08000000,
            /// <summary>
            /// INVALID_FILE_ATTRIBUTES, which GetFileAttributesW returns on failure; since every
            /// bit is set, it must be tested before any flag, or a missing file looks like a
            /// read-only hidden directory.
            /// </summary>
            INVALID = 0xFFFFFFFF,
        }

        public enum ReparseTag : uint {
            /// <summary>
            /// Used by junctions and volume mount points; symbolic link data has a four-byte Flags
            /// field after PrintNameLength, so for SymLink the names in PathBuffer start four bytes
            /// later.
            /// </summary>
            MountPoint = 0xA0000003,
            SymLink = 0xA000000C,
        }

        [Flags]
        public enum TokenAccessRights : uint {
            AdjustPrivileges = 0x00000020,
        }

        /// <summary>
        /// The file system flags that GetVolumeInformationW returns. No flag is read here.
        /// </summary>
        [Flags]
        public enum FileSystemFeature : uint {
        }
        #endregion

        #region Structures
        [StructLayout(LayoutKind.Sequential)]
        public struct FILETIME {
            public uint dwLowDateTime;
            public uint dwHighDateTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WIN32_FIND_DATA {
            public FileAttributes dwFileAttributes;
            public FILETIME ftCreationTime;
            public FILETIME ftLastAccessTime;
            public FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternate;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BY_HANDLE_FILE_INFORMATION {
            public FileAttributes FileAttributes;
            public FILETIME CreationTime;
            public FILETIME LastAccessTime;
            public FILETIME LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NTFS_VOLUME_DATA_BUFFER {
            public long VolumeSerialNumber;
            public long NumberSectors;
            public long TotalClusters;
            public long FreeClusters;
            public long TotalReserved;
            public uint BytesPerSector;
            public uint BytesPerCluster;
            public uint BytesPerFileRecordSegment;
            public uint ClustersPerFileRecordSegment;
            public long MftValidDataLength;
            public long MftStartLcn;
            public long Mft2StartLcn;
            public long MftZoneStart;
            public long MftZoneEnd;
        }

        /// <summary>
        /// The reparse data header followed by the tag's data, 16 KiB in all (the largest reparse
        /// data NTFS keeps).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ReparseDataBuffer {
            public uint ReparseTag;
            public ushort ReparseDataLength;
            public ushort Reserved;
            public ushort SubstituteNameOffset;
            public ushort SubstituteNameLength;
            public ushort PrintNameOffset;
            public ushort PrintNameLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0x3FF0)]
            public byte[] PathBuffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct LUID {
            public uint LowPart;
            public int HighPart;
        }

        /// <summary>
        /// TOKEN_PRIVILEGES with room for the one privilege that is set at a time.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TOKEN_PRIVILEGES {
            public uint PrivilegeCount;
            public LUID Luid;
            public uint Attributes;
        }
        #endregion

        /// <summary>
        /// Marshal.GetHRForLastWin32Error, which Mono does not implement (it throws
        /// NotImplementedException): the last Win32 error as an HRESULT of FACILITY_WIN32.
        /// </summary>
        public static int GetHRForLastWin32Error() {
            int error = Marshal.GetLastWin32Error();
            // Example: error 5 gives 0x80070005 and error 2 gives 0x80070002; 0 stays 0, and a
            // value that is already negative, such as an HRESULT, passes through unchanged. Only
            // the low 16 bits of a positive code are kept.
            return error <= 0 ? error : unchecked((int)0x80070000 | (error & 0xFFFF));
        }

        #region Handles
        /// <summary>
        /// A search handle from FindFirstFileW, closed with FindClose.
        /// </summary>
        public sealed class SafeFindFileHandle : SafeHandleZeroOrMinusOneIsInvalid {
            /// <summary>
            /// The marshaller creates the handle through this private constructor. FindFirstFileW
            /// signals failure with -1, which the base class treats as invalid, so ReleaseHandle
            /// never runs for it; ERROR_FILE_NOT_FOUND then means nothing matched.
            /// </summary>
            private SafeFindFileHandle() : base(true) { }

            protected override bool ReleaseHandle() {
                return FindClose(handle);
            }
        }
        #endregion

        #region kernel32
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFileW(string lpFileName, FileAccess dwDesiredAccess, FileShare dwShareMode,
            IntPtr lpSecurityAttributes, CreationDisposition dwCreationDisposition, FileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFindFileHandle FindFirstFileW(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool FindNextFileW(SafeFindFileHandle hFindFile, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool FindClose(IntPtr hFindFile);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern FileAttributes GetFileAttributesW(string lpFileName);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetFileAttributesW(string lpFileName, FileAttributes dwFileAttributes);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CreateDirectoryW(string lpPathName, IntPtr lpSecurityAttributes);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool RemoveDirectoryW(string lpPathName);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool DeleteFileW(string lpFileName);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out BY_HANDLE_FILE_INFORMATION lpFileInformation);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool GetFileTime(SafeFileHandle hFile, out FILETIME lpCreationTime, out FILETIME lpLastAccessTime, out FILETIME lpLastWriteTime);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool SetFileTime(SafeFileHandle hFile, ref FILETIME lpCreationTime, ref FILETIME lpLastAccessTime, ref FILETIME lpLastWriteTime);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint GetCompressedFileSizeW(string lpFileName, out uint lpFileSizeHigh);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern uint GetFullPathNameW(string lpFileName, uint nBufferLength, StringBuilder lpBuffer, IntPtr[] lpFilePart);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool SetEndOfFile(SafeFileHandle hFile);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool BackupRead(SafeFileHandle hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead,
            bool bAbort, bool bProcessSecurity, ref IntPtr lpContext);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool BackupWrite(SafeFileHandle hFile, IntPtr lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten,
            bool bAbort, bool bProcessSecurity, ref IntPtr lpContext);

        /// <summary>
        /// nInBufferSize is a DWORD; it is declared int here, which marshals the same, so that a
        /// ushort length plus the header size can be passed without a cast.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize,
            IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetVolumePathNameW(string lpszFileName, StringBuilder lpszVolumePathName, uint cchBufferLength);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetVolumeInformationW(string lpRootPathName, StringBuilder lpVolumeNameBuffer, uint nVolumeNameSize,
            out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength, out FileSystemFeature lpFileSystemFlags,
            StringBuilder lpFileSystemNameBuffer, uint nFileSystemNameSize);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetDiskFreeSpaceW(string lpRootPathName, out uint lpSectorsPerCluster, out uint lpBytesPerSector,
            out uint lpNumberOfFreeClusters, out uint lpTotalNumberOfClusters);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetDiskFreeSpaceExW(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes,
            out ulong lpTotalNumberOfFreeBytes);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr FindFirstVolumeW(StringBuilder lpszVolumeName, uint cchBufferLength);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool FindNextVolumeW(IntPtr hFindVolume, StringBuilder lpszVolumeName, uint cchBufferLength);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool FindVolumeClose(IntPtr hFindVolume);

        [DllImport("kernel32")]
        public static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32")]
        public static extern IntPtr GetCurrentThread();

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool SetThreadPriority(IntPtr hThread, int nPriority);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr OldValue);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr OldValue);
        #endregion

        #region advapi32
        [DllImport("advapi32", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr ProcessHandle, TokenAccessRights DesiredAccess, out IntPtr TokenHandle);

        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LookupPrivilegeValueW(string lpSystemName, string lpName, out LUID lpLuid);

        [DllImport("advapi32", SetLastError = true)]
        public static extern bool AdjustTokenPrivileges(IntPtr TokenHandle, bool DisableAllPrivileges, ref TOKEN_PRIVILEGES NewState,
            uint BufferLength, IntPtr PreviousState, IntPtr ReturnLength);
        #endregion
    }
}
