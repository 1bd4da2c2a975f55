namespace WELLEVIK {
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Runtime.InteropServices;
    using System.IO;
    using Microsoft.Win32;
    using Microsoft.Win32.SafeHandles;

    /// <summary>
    /// Class providing some convenience methods for accessing the Win32 API.
    /// </summary>
    internal class FileSystem {

        /// <summary>
        /// Filled by GetVolumeInfo from GetVolumeInformationW, GetDiskFreeSpaceW and
        /// GetDiskFreeSpaceExW, which all take the same volume string.
        /// </summary>
        public struct VolumeInfo {
            public string Label;
            public string FileSystem;
            public uint SerialNumber;
            public uint MaximumComponentLength;
            public Win32.FileSystemFeature FileSystemFlags;
            public uint BytesPerSector;
            public ulong FreeBytes;
            public ulong TotalBytes;
        }

        /// <summary>
        /// A struct representing a file system entry.
        /// </summary>
        public class FSEntryInfo : IComparable {
            #region Fields
            /// <summary>
            /// The full path of this object
            /// </summary>
            public readonly string FullPath;
            /// <summary>
            /// The name of this object
            /// </summary>
            public readonly string Name;
            /// <summary>
            /// An alternative name of this object, possibly in old 8.3 format.
            /// </summary>
            public readonly string AlternateName;
            /// <summary>
            /// The length of this object
            /// </summary>
            public readonly ulong Length;
            /// <summary>
            /// The attributes of this object
            /// </summary>
            public readonly Win32.FileAttributes Attributes;
            /// <summary>
            /// The reparse tag of this object. 
            /// </summary>
            public readonly Win32.ReparseTag ReparseTag;
            /// <summary>
            /// Time of last access, normalized to System time local
            /// </summary>
            public readonly DateTime LastAccess;
            /// <summary>
            /// Time of last modification, normalized to System time local
            /// </summary>
            public readonly DateTime LastModified;
            /// <summary>
            /// Time of creation, normalized to System time local
            /// </summary>
            public readonly DateTime CreationTime;

            /// <summary>
            /// False when at least one of the three timestamps could not be converted. A timestamp
            /// that failed holds the time the entry was read instead of a file time.
            /// </summary>
            public readonly bool DatesValid;
            #endregion
            #region Constructors
            /// <summary>
            /// Constructs a file system entry
            /// </summary>
            /// <param name="fullName">Full path of object</param>
            /// <param name="name">Name of object</param>
            /// <param name="alternateName">Alternative name (typically 8.3 representation) of object</param>
            /// <param name="length">Length of object in bytes</param>
            /// <param name="attributes">Attributes</param>
            /// <param name="reparseTag">Reparsepoint tag</param>
            /// <param name="lastAccess">Last access time</param>
            /// <param name="lastModified">Last modification time</param>
            /// <param name="creationTime">Creation time</param>
            public FSEntryInfo(
                string fullName, string name, string alternateName, ulong length,
                Win32.FileAttributes attributes, Win32.ReparseTag reparseTag,
                DateTime lastAccess, DateTime lastModified, DateTime creationTime, bool datesValid) {
                FullPath = fullName;
                Name = name;
                AlternateName = alternateName;
                Length = length;
                Attributes = attributes;
                ReparseTag = reparseTag;
                LastAccess = lastAccess;
                LastModified = lastModified;
                CreationTime = creationTime;
                DatesValid = datesValid;
            }
            #endregion
            #region Properties
            /// <summary>
            /// Indicates whether this object can be classified as physical directory.
            /// </summary>
            public bool IsDirectory {
                get { return ((this.Attributes & Win32.FileAttributes.Directory) == Win32.FileAttributes.Directory); }
            }
            /// <summary>
            /// Indicates whether this object is a reparse point
            /// </summary>
            public bool IsReparsePoint {
                get { return ((this.Attributes & Win32.FileAttributes.ReparsePoint) == Win32.FileAttributes.ReparsePoint); }
            }
            /// <summary>
            /// Indicates whether this object is a symbolic link
            /// </summary>
            public bool IsSymbolicLink {
                get { return ((this.Attributes & Win32.FileAttributes.ReparsePoint) == Win32.FileAttributes.ReparsePoint 
                    && this.ReparseTag == Win32.ReparseTag.SymLink); }
            }
            /// <summary>
            /// Indicates whether this object is a mountpoint (includes junctions).
            /// </summary>
            public bool IsMountPoint {
                get { return ((this.Attributes & Win32.FileAttributes.ReparsePoint) == Win32.FileAttributes.ReparsePoint 
                    && this.ReparseTag == Win32.ReparseTag.MountPoint); }
            }
            #endregion
            #region IComparable Members

            /// <summary>
            /// Compares FullPath with string.CompareTo, which is culture-sensitive and not ordinal.
            /// GetEntries relies on this for its Sort. Passing null or any other type throws
            /// ArgumentException.
            /// </summary>
            public int CompareTo(object obj) {
                FSEntryInfo other = obj as FSEntryInfo;
                if (other != null) {
                    return FullPath.CompareTo(other.FullPath);
                }
                throw new ArgumentException("obj is not an FSEntryInfo.");
            }

            #endregion
        }
        /// <summary>
        /// Convenience method for GetEntries. Returns all entries in an IEnumerable list.
        /// </summary>
        /// <param name="path">A physical path to a existing folder</param>
        /// <returns>An IEnumerable consisting of FSEntryInfo objects or an empty list if the folder holds no entries.</returns>
        public static List<FSEntryInfo> GetEntries(string path) {
            // An empty list is returned when the search matches nothing. The "." and ".." entries
            // are skipped, so a folder holding only those also gives an empty list.
            List<FSEntryInfo> entryList = new List<FSEntryInfo>();
            Win32.WIN32_FIND_DATA data;

            //Add '\*' to the path to find all entries.
            using (Win32.SafeFindFileHandle hFile = Win32.FindFirstFileW(path.TrimEnd('\\') + "\\*", out data)) {
                // Trailing backslashes are trimmed first, so "C:\dir\" and "C:\dir" both search
                // "C:\dir\*". Any failure other than "file not found" throws.
                if (hFile.IsInvalid || hFile.IsClosed) {
                    // GetLastWin32Error must be read right after the failing call, before anything
                    // else can overwrite it.
                    if (Marshal.GetLastWin32Error() == Win32.ERROR_FILE_NOT_FOUND)
                        return entryList;
                    else
                        Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
                }

                DateTime time, lastAccessTime, lastModTime, creationTime;
                bool datesValid;
                do {
                    //Omit directory entries . and ..
                    if (data.cFileName != Win32.FILE_DIRECTORY_SELF && data.cFileName != Win32.FILE_DIRECTORY_UP) {
                        // The fallback for every timestamp is the time of listing. It is only kept
                        // when conversion throws, and then DatesValid is false.
                        time = DateTime.Now;
                        lastAccessTime = time; lastModTime = time; creationTime = time; //Just so we don't get "use of unassigned variables"

                        datesValid = true;
                        try {
                            // FILETIME arrives as two 32-bit halves. The high half is shifted by
                            // 32 and the low half added, so high 1 and low 5 give 4294967301 units
                            // of 100 ns since 1601 UTC. FromFileTime converts to local time and
                            // throws for values out of its range.
                            lastAccessTime = DateTime.FromFileTime(((long)data.ftLastAccessTime.dwHighDateTime << 32) + data.ftLastAccessTime.dwLowDateTime);
                        } catch (ArgumentOutOfRangeException) {
                            datesValid = false;
                        }
                        try {
                            lastModTime = DateTime.FromFileTime(((long)data.ftLastWriteTime.dwHighDateTime << 32) + data.ftLastWriteTime.dwLowDateTime);
                        } catch (ArgumentOutOfRangeException) {
                            datesValid = false;
                        }
                        try {
                            creationTime = DateTime.FromFileTime(((long)data.ftCreationTime.dwHighDateTime << 32) + data.ftCreationTime.dwLowDateTime);
                        } catch (ArgumentOutOfRangeException) {
                            datesValid = false;
                        }
                        // The full path is normalised through GetFullPathName. dwReserved0 carries
                        // the reparse tag only when the ReparsePoint attribute is set, which is
                        // why the Is... properties test the attribute first. Size is combined as
                        // (high << 32) + low.
                        FSEntryInfo entry =
                            new FSEntryInfo(GetFullPathName(Path.Combine(path, data.cFileName)),
                                data.cFileName, data.cAlternate, ((ulong)data.nFileSizeHigh << 32) + data.nFileSizeLow,
                                data.dwFileAttributes, (Win32.ReparseTag)data.dwReserved0, lastAccessTime,
                                lastModTime, creationTime, datesValid);

                        entryList.Add(entry);
                    }
                } while (Win32.FindNextFileW(hFile, out data));

                // The loop ends when FindNextFileW fails, and only ERROR_NO_MORE_FILES counts as a
                // normal end. Any other error throws and discards the entries already collected.
                if (Marshal.GetLastWin32Error() != Win32.ERROR_NO_MORE_FILES)
                    Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            }
            // Sorting uses FSEntryInfo.CompareTo, so callers get entries ordered by full path.
            entryList.Sort();
            return entryList;
        }

        /// <summary>
        /// Convenience method for retrieving information about an FS entry, including timestamps etc.
        /// </summary>
        /// <param name="path">A string representing a path to a file or directory</param>
        /// <returns>An FSEntryInfo with all known information about the file or directory</returns>
        public static FSEntryInfo GetFSEntryInfo(string path) {
            Win32.WIN32_FIND_DATA data;
            // No wildcard is appended, so the search finds the entry itself. The trailing
            // backslash is trimmed so "C:\dir\" looks up the directory entry "C:\dir". A missing
            // entry throws here; it never returns null.
            using (Win32.SafeFindFileHandle hFile = Win32.FindFirstFileW(path.TrimEnd('\\'), out data)) {
                if (hFile.IsInvalid || hFile.IsClosed) {
                    Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
                }

                //File filetime
                DateTime time = DateTime.Now;
                DateTime lastModTime = time, lastAccessTime = time, creationTime = time;
                bool datesValid = true;
                // This catches ArgumentException, which also covers ArgumentOutOfRangeException.
                // As in GetEntries, a failed conversion keeps the time of the call and clears
                // DatesValid.
                try {
                    creationTime = DateTime.FromFileTime((((long)data.ftCreationTime.dwHighDateTime << 32) + data.ftCreationTime.dwLowDateTime));
                } catch (ArgumentException) {
                    datesValid = false;
                }
                try {
                    lastModTime = DateTime.FromFileTime((((long)data.ftLastWriteTime.dwHighDateTime << 32) + data.ftLastWriteTime.dwLowDateTime));
                } catch (ArgumentException) {
                    datesValid = false;
                }
                try {
                    lastAccessTime = DateTime.FromFileTime((((long)data.ftLastAccessTime.dwHighDateTime << 32) + data.ftLastAccessTime.dwLowDateTime));
                } catch (ArgumentException) {
                    datesValid = false;
                }

                return new FSEntryInfo(GetFullPathName(path), data.cFileName, data.cAlternate,
                    ((ulong)data.nFileSizeHigh << 32) + data.nFileSizeLow, data.dwFileAttributes, (Win32.ReparseTag)data.dwReserved0,
                    lastAccessTime, lastModTime, creationTime, datesValid);
             }

        }

        /// <summary>
        /// Checks whether a directory exists and can be classified as such.
        /// </summary>
        /// <param name="path">A string representing a path to a physical file system.</param>
        /// <returns>True if the file exists and can be classified as a directory object.</returns>
        public static bool DirectoryExists(string path) {
            //This will throw if file not exist
            try {
                // Only the two not-found exceptions map to false. Others, such as access denied,
                // reach the caller.
                Win32.FileAttributes attrib = GetFileAttributes(path);
                return ((attrib & Win32.FileAttributes.Directory) == Win32.FileAttributes.Directory);
            } catch (DirectoryNotFoundException) { //Invalid path, path is <drive>:\ and <drive>: does not exist
                return false;
            } catch (FileNotFoundException) {    //File not found, or path is \\share on non-existent server. 
                return false;                    //Technically, exception is one of the IO exceptions listed but not further defined.
            }
        }

        /// <summary>
        /// A convenience method for testing whether a file or directory exists.
        /// </summary>
        /// <param name="path">A string representing a path to a physical file system.</param>
        /// <returns>True if the file or directory exists.</returns>
        public static bool FileExists(string path) {
            try {
                Win32.FileAttributes attrib = GetFileAttributes(path);
                // True for any existing entry without the Directory flag, including a file reparse
                // point.
                return (!((attrib & Win32.FileAttributes.Directory) == Win32.FileAttributes.Directory));
            }
            catch (DirectoryNotFoundException) { //Invalid path, path is <drive>:\ and <drive>: does not exist
                return false;
            }
            catch (FileNotFoundException) {    //File not found, or path is \\share on non-existent server. 
                return false;                    //Technically, exception is one of the IO exceptions listed but not further defined.
            }
        }

        /// <summary>
        /// A convenience method for obtaining hard link metadata.
        /// </summary>
        /// <param name="file">A string representing a path to a file for which to get information.</param>
        /// <param name="fileIndex">The identifier for the file, which can be used for testing hardlink associations</param>
        /// <returns>The number of links referencing this file object</returns>
        public static uint GetHardlinkData(string file, out ulong fileIndex) {
            // Access None is enough to query file information. BackupSemantics lets directories be
            // opened. Full sharing avoids conflicts with handles that other code holds open.
            SafeFileHandle hFile = Win32.CreateFileW(file, Win32.FileAccess.None, Win32.FileShare.Read | Win32.FileShare.Write | Win32.FileShare.Delete, IntPtr.Zero,
                Win32.CreationDisposition.OpenExisting, Win32.FileAttributes.ReadOnly | Win32.FileAttributes.BackupSemantics, IntPtr.Zero);
            if (hFile.IsClosed || hFile.IsInvalid) {
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            }
            
            Win32.BY_HANDLE_FILE_INFORMATION fileInformation;

            if (!Win32.GetFileInformationByHandle(hFile, out fileInformation)) {
                hFile.Close();
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            }
            hFile.Close();
            // The 64-bit index is (high << 32) + low. It identifies a file only within one volume,
            // so two paths with equal indices are the same file only if they are on the same
            // volume.
            fileIndex = ((ulong)fileInformation.FileIndexHigh << 32) + fileInformation.FileIndexLow;
            return fileInformation.NumberOfLinks;
        }

        /// <summary>
        /// A convenience method for creating a hard link.
        /// </summary>
        /// <param name="file">A string representing the path of the new link; it must not exist yet</param>
        /// <param name="target">A string representing a path to the existing file that the link refers to</param>
        public static void CreateHardlink(string file, string target) {
            // The first argument of CreateHardLinkW is the name of the new link and the second is
            // the existing file it will refer to.
            if (!Win32.CreateHardLinkW(file, target, IntPtr.Zero)) {
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            }
        }

        /// <summary>
        /// A convenience method for getting a readable filestream from a path
        /// </summary>
        /// <param name="path">A string representing a path to a file</param>
        /// <returns>A .Net readable filestream</returns>
        public static FileStream OpenRead(string path) {
            // Sharing Write allows reading files that another process has open for writing.
            SafeFileHandle handle = Win32.CreateFileW(path, Win32.FileAccess.GenericRead, Win32.FileShare.Read | Win32.FileShare.Write, IntPtr.Zero,
                Win32.CreationDisposition.OpenExisting, Win32.FileAttributes.ReadOnly, IntPtr.Zero);
            if (handle.IsInvalid) {
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            }
            // The FileStream takes over the handle, and disposing the stream closes it.
            return new FileStream(handle, System.IO.FileAccess.Read);
        }

        /// <summary>
        /// A convenience method for getting a writable filestream from a path
        /// </summary>
        /// <param name="path">A string representing a path to a file</param>
        /// <returns>A .Net writable filestream</returns>
        public static FileStream OpenWrite(string path) {
            //File will be overwritten and created if it does not exist. Since target should not exist, this should be OK.
            SafeFileHandle handle = Win32.CreateFileW(path, Win32.FileAccess.GenericWrite, Win32.FileShare.Read, IntPtr.Zero,
                Win32.CreationDisposition.CreateAlways, Win32.FileAttributes.Normal, IntPtr.Zero);
            // CreateAlways truncates an existing file or creates a new one. Only FileShare.Read is
            // granted while the stream is open.
            if (handle.IsInvalid) {
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            }
            return new FileStream(handle, System.IO.FileAccess.Write);
        }

        public static void CreateDirectory(string path) {
            // Fails and throws if the directory already exists or its parent is missing. No
            // security descriptor is passed, so the default one applies.
            if (!Win32.CreateDirectoryW(path, IntPtr.Zero)) {
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            }
        }

        /// <summary>
        /// Backs up a file using backup semantics.
        /// </summary>
        /// <param name="source">A string representing a path to a file</param>
        /// <param name="target">A string representing a path to a file</param>
        /// <param name="buffer">A series of bytes used when reading and writing data</param>
        /// <param name="processSecurity">True if NTFS ACLs should be copied</param>
        /// <returns></returns>
        public static ulong BackupData(string source, string target, byte[] buffer, bool processSecurity) {
            ulong totalBytes = 0;

            //Open the source for reading, with backup semantics. Since the backupread will ignore the caller DACL, we need none (basically, we then *have* to supply none)
            SafeFileHandle sourceHandle = Win32.CreateFileW(source, Win32.FileAccess.GenericRead | Win32.FileAccess.ACCESS_SYSTEM_SECURITY, Win32.FileShare.Read, IntPtr.Zero, Win32.CreationDisposition.OpenExisting,
                Win32.FileAttributes.SequentialScan | Win32.FileAttributes.BackupSemantics | Win32.FileAttributes.OpenReparsePoint, IntPtr.Zero);
            // ACCESS_SYSTEM_SECURITY is requested so the SACL stream can be read when
            // processSecurity is set.
            if (sourceHandle.IsInvalid || sourceHandle.IsClosed)
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());

            //Open target with write + backup semantics.
            SafeFileHandle targetHandle = Win32.CreateFileW(target, Win32.FileAccess.GenericWrite | Win32.FileAccess.ACCESS_SYSTEM_SECURITY | Win32.FileAccess.WRITE_OWNER | Win32.FileAccess.WRITE_DAC,
                Win32.FileShare.Read, IntPtr.Zero, Win32.CreationDisposition.OpenAlways, Win32.FileAttributes.BackupSemantics | Win32.FileAttributes.OpenReparsePoint, IntPtr.Zero);
            // Neither handle is in a using block, so the source must be closed by hand before
            // throwing.
            if (targetHandle.IsInvalid || targetHandle.IsClosed) {
                sourceHandle.Close(); sourceHandle.Dispose();
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            }
            // OpenAlways keeps an existing target's bytes, so a target file is cut to nothing
            // before the source's are written. A directory has no length to cut: this fails
            // there, and that is left unchecked.
            Win32.SetEndOfFile(targetHandle);

            uint bufferLength = (uint)buffer.Length;
            // The buffer is pinned so the garbage collector cannot move it while BackupRead and
            // BackupWrite use its address. It must be freed on every exit path.
            GCHandle gch = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            IntPtr bufferPtr = gch.AddrOfPinnedObject();

            //Length read, length written
            uint bytesRead = 0, bytesWritten = 0;

            //Backup contexts for reading and writing
            IntPtr context  = IntPtr.Zero, wContext = IntPtr.Zero;
            //Read, write
            do {
                // BackupRead and BackupWrite keep their position in context and wContext between
                // calls. On an error, both are called with abort true to release that state before
                // the handles close.
                if (!Win32.BackupRead(sourceHandle, bufferPtr, bufferLength, out bytesRead, false, processSecurity, ref context)) {
                    //Marshal the error
                    int error =  Win32.GetHRForLastWin32Error();
                    //Abort the operation
                    Win32.BackupRead(sourceHandle, bufferPtr, bufferLength, out bytesRead, true, processSecurity, ref context);
                    Win32.BackupWrite(targetHandle, bufferPtr, bytesRead, out bytesWritten, true, processSecurity, ref wContext);
                    sourceHandle.Close();
                    targetHandle.Close();
                    sourceHandle.Dispose();
                    targetHandle.Dispose();
                    gch.Free();
                    Marshal.ThrowExceptionForHR(error);
                }

                // Exactly the bytes just read are written, because BackupWrite parses the same
                // stream format that BackupRead produced. A read of 0 bytes marks the end and ends
                // the loop after a zero-length write. totalBytes counts stream headers and
                // security data too, so it can exceed the file length.
                if (!Win32.BackupWrite(targetHandle, bufferPtr, bytesRead, out bytesWritten, false, processSecurity, ref wContext)) {
                    //Marshal the error
                    int error = Win32.GetHRForLastWin32Error();
                    //Abort the operation
                    Win32.BackupRead(sourceHandle, bufferPtr, bufferLength, out bytesRead, true, processSecurity, ref context);
                    Win32.BackupWrite(targetHandle, bufferPtr, bytesRead, out bytesWritten, true, processSecurity, ref wContext);
                    sourceHandle.Close();
                    targetHandle.Close();
                    sourceHandle.Dispose();
                    targetHandle.Dispose();
                    gch.Free();
                    Marshal.ThrowExceptionForHR(error);                    
                }
                
                //Calculate the total bytes read so far
                totalBytes += bytesRead;
                
            } while (bytesRead > 0);
            //Abort operation (dispose read-data context)
            Win32.BackupRead(sourceHandle, bufferPtr, bufferLength, out bytesRead, true, processSecurity, ref context);
            // The closing calls with abort true free both contexts. They must come before the
            // handles are closed.
            Win32.BackupWrite(targetHandle, bufferPtr, bytesRead, out bytesWritten, true, processSecurity, ref wContext);
            
            sourceHandle.Close();
            targetHandle.Close();
            sourceHandle.Dispose();
            targetHandle.Dispose();
            gch.Free();
            return totalBytes;
        }

        /// <summary>
        /// Returns the size of the file on disk
        /// </summary>
        /// <param name="path">A string representing a path to a file</param>
        /// <returns>The number of bytes occupied by the file on disk</returns>
        /// <remarks>This method does take NTFS compression into account.</remarks>
        public static ulong GetFileSizeOnDisk(string path) {
            uint high;
            
            // The size on disk comes back as a low half in the return value and a high half
            // through out. For example, high 1 and low 0 give 4294967296 bytes.
            uint low = Win32.GetCompressedFileSizeW(path, out high);
            if (low == 0xFFFFFFFF){
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            }

            return ((ulong)high << 32) + low;
        }

        /// <summary>
        /// Gets file times for a filesystem entry
        /// </summary>
        /// <param name="path">A string representing a path to a file</param>
        /// <param name="creationTime">A reference to a DateTime structure, containing the creation time on positive results.</param>
        /// <param name="accessTime">A reference to a DateTime structure, containing the access time on positive results.</param>
        /// <param name="writeTime">A reference to a DateTime structure, containing the write time on positive results.</param>
        public static void GetFileTimes(string path, ref DateTime creationTime, ref DateTime accessTime, ref DateTime writeTime) {
            // BackupSemantics and OpenReparsePoint let directories and links be opened without
            // following them.
            SafeFileHandle hFile = Win32.CreateFileW(path, Win32.FileAccess.GenericRead,
                Win32.FileShare.Read | Win32.FileShare.Write | Win32.FileShare.Delete,
                IntPtr.Zero, Win32.CreationDisposition.OpenExisting, Win32.FileAttributes.BackupSemantics | Win32.FileAttributes.OpenReparsePoint, IntPtr.Zero);                
            if (hFile.IsInvalid || hFile.IsClosed)
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            Win32.FILETIME creationFileTime, lastAccessTime, lastWriteTime;
            
            if (!Win32.GetFileTime(hFile, out creationFileTime, out lastAccessTime, out lastWriteTime)){
                hFile.Dispose();
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            }
            hFile.Dispose();
            
            // A timestamp that cannot be converted leaves the caller's value as it was passed in.
            try {
                creationTime = DateTime.FromFileTime(((long)creationFileTime.dwHighDateTime << 32) + creationFileTime.dwLowDateTime);
            } catch (ArgumentOutOfRangeException) {
            }
            try {
                accessTime = DateTime.FromFileTime(((long)lastAccessTime.dwHighDateTime << 32) + lastAccessTime.dwLowDateTime);
            } catch (ArgumentOutOfRangeException) {
            }
            try {
                writeTime = DateTime.FromFileTime(((long)lastWriteTime.dwHighDateTime << 32) + lastWriteTime.dwLowDateTime);
            } catch (ArgumentOutOfRangeException) {
            }
        }

        /// <summary>
        /// Sets the creation, modification and last-access timestamps for a file system entry.
        /// </summary>
        /// <param name="path">A string representing a path to a file</param>
        /// <param name="created">A DateTime struct containing the time of creation</param>
        /// <param name="accessed">A DateTime struct containing the time of last access</param>
        /// <param name="written">A DateTime struct containing the time of last modification (write)</param>
        public static void SetFileTimes(string path, DateTime created, DateTime accessed, DateTime written) {

            SafeFileHandle hFile = Win32.CreateFileW(path, Win32.FileAccess.GenericWrite,
                Win32.FileShare.Read | Win32.FileShare.Write | Win32.FileShare.Delete,
                IntPtr.Zero, Win32.CreationDisposition.OpenExisting, Win32.FileAttributes.BackupSemantics | Win32.FileAttributes.OpenReparsePoint, IntPtr.Zero);
            if (hFile.IsInvalid || hFile.IsClosed) 
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());

            Win32.FILETIME creationFileTime = new Win32.FILETIME();
            Win32.FILETIME lastAccessTime = new Win32.FILETIME();
            Win32.FILETIME lastWriteTime = new Win32.FILETIME();
                                    
            // ToFileTime converts local time to UTC file time. Each value is split into halves:
            // 0x0000000100000005 gives high 1 and low 5.
            long createdFileTime = created.ToFileTime();
            long accessedFileTime = accessed.ToFileTime();
            long writtenFileTime = written.ToFileTime();
            
            creationFileTime.dwHighDateTime = (uint)(createdFileTime >> 32);
            creationFileTime.dwLowDateTime = (uint)createdFileTime;

            lastAccessTime.dwHighDateTime = (uint)(accessedFileTime >> 32);
            lastAccessTime.dwLowDateTime = (uint)accessedFileTime;

            lastWriteTime.dwHighDateTime = (uint)(writtenFileTime >> 32);
            lastWriteTime.dwLowDateTime = (uint)writtenFileTime;

            if (!Win32.SetFileTime(hFile, ref creationFileTime, ref lastAccessTime, ref lastWriteTime)){
                hFile.Dispose();
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            }
            hFile.Dispose();
        }

        /// <summary>
        /// Copies the timestamps from one filesystem entry to another
        /// </summary>
        /// <param name="source">A string representing a path to the source file system entry</param>
        /// <param name="target">A string representing a path to the target file system entry</param>
        public static void CopyFileTimes(string source, string target) {
            DateTime creationTime, accessTime, writeTime;
            // Now stays in place for any source timestamp that GetFileTimes cannot convert.
            creationTime = accessTime = writeTime = DateTime.Now;
            FileSystem.GetFileTimes(source, ref creationTime, ref accessTime, ref writeTime);
            FileSystem.SetFileTimes(target, creationTime, accessTime, writeTime);
        }

        /// <summary>
        /// Gets the attributes for a file system object
        /// </summary>
        /// <param name="path">A string representing a path to an existing file system entry</param>
        /// <returns>File attributes flags</returns>
        /// <remarks>Refer to the MSDN documentation for a more in-depth explanation of file attribute flags</remarks>
        public static Win32.FileAttributes GetFileAttributes(string path) {
            Win32.FileAttributes attributes = Win32.GetFileAttributesW(path);
            if (attributes == Win32.FileAttributes.INVALID)
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            return attributes;
        }

        /// <summary>
        /// Sets the attributes for a file system object
        /// </summary>
        /// <param name="path">A string representing a path to an existing file system entry</param>
        /// <param name="attribs">The new file attributes to apply to the file system object</param>
        /// <remarks>Refer to the MSDN documentation for a more in-depth explanation of file attribute flags</remarks>
        public static void SetFileAttributes(string path, Win32.FileAttributes attribs) {
            if (!Win32.SetFileAttributesW(path, attribs))
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
        }

        /// <summary>
        /// A convenience method for copying file attributes between file system entities
        /// </summary>
        /// <param name="source">A string representing a path to the source file system entry</param>
        /// <param name="target">A string representing a path to the target file system entry</param>
        public static void CopyFileAttributes(string source, string target) {
            FileSystem.SetFileAttributes(target, FileSystem.GetFileAttributes(source)); 
        }
        /// <summary>
        /// Resets the archive bit on a file or directory
        /// </summary>
        /// <param name="path">A string representing a path to a file</param>
        /// <returns>True on success.</returns>
        public static bool ClearArchiveBit(string path) {
            try {
                Win32.FileAttributes attribs = GetFileAttributes(path);
                // Only the Archive flag is removed. Any failure, including a missing path, returns
                // false instead of throwing.
                SetFileAttributes(path, attribs & ~Win32.FileAttributes.Archive);
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Gets the path to an object, with the full path specified, unless the path is a UNC share.
        /// </summary>
        /// <param name="path">A string representing a path to a file system entry or folder</param>
        /// <returns>A string representing the path for the file system object.</returns>
        /// <remarks>This method calls GetFullPathName http://msdn.microsoft.com/en-us/library/aa364963.aspx but does not do the following:
        ///         Trim trailing spaces, unless the resulting path lacks a logical driveletter, or is a UNC share
        ///         Replace the forward-slash (/) character with backslash (\).
        ///         Replace multiple adjacent backslashes with a single instance.</remarks>
        public static string GetFullPathName(string path) {
            // The first call uses a one-character buffer to learn the required size, which
            // includes the terminator. The second call fills a buffer of that size.
            uint bufferCount = 1;
            StringBuilder buffer = new StringBuilder((int)bufferCount);

            //Get length
            bufferCount = Win32.GetFullPathNameW(path, bufferCount, buffer, null);
            if (bufferCount == 0) Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());

            buffer = new StringBuilder((int)bufferCount);
            if (Win32.GetFullPathNameW(path, bufferCount, buffer, null) == 0)
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            return buffer.ToString();
        }

        /// <summary>
        /// Obtain information about a volume/partition
        /// </summary>
        /// <param name="volume">A string representing a path to a drive</param>
        /// <returns>A struct containing volume information</returns>
        public static VolumeInfo GetVolumeInfo(string volume) {
            VolumeInfo volumeInfo = new VolumeInfo();
            // Capacity 32 is passed as the buffer size in characters. A label or file system name
            // that does not fit makes the call fail and throw.
            StringBuilder label = new StringBuilder(32);
            StringBuilder fileSystem = new StringBuilder(32);
            if (!Win32.GetVolumeInformationW(volume, label, (uint)label.Capacity,
                out volumeInfo.SerialNumber, out volumeInfo.MaximumComponentLength, out volumeInfo.FileSystemFlags,
                fileSystem, (uint)fileSystem.Capacity))
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            volumeInfo.Label = label.ToString();
            volumeInfo.FileSystem = fileSystem.ToString();

            uint sectorsPerCluster, bytesPerSector, freeClusters, totalClusters;
            if (!Win32.GetDiskFreeSpaceW(volume, out sectorsPerCluster, out bytesPerSector, out freeClusters, out totalClusters))
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            volumeInfo.BytesPerSector = bytesPerSector;

            ulong totalBytes, availableBytes, freeBytes;
            // availableBytes is what the caller's quota allows, while freeBytes is all free space
            // on the volume. FreeBytes stores the latter.
            if (!Win32.GetDiskFreeSpaceExW(volume, out availableBytes, out totalBytes, out freeBytes))
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());

            volumeInfo.FreeBytes = freeBytes;
            volumeInfo.TotalBytes = totalBytes;            
            return volumeInfo;
        }

        /// <summary>
        /// Gets NTFS specific volume information
        /// </summary>
        /// <param name="volume">A string representing a drive or volume with the format \\.\&lt;letter&gt;:</param>
        /// <returns>An NTFS_VOLUME_DATA_BUFFER struct</returns>
        public static Win32.NTFS_VOLUME_DATA_BUFFER GetNTFSVolumeData(string volume) {
            // DevicePrefix turns "C:" into "\\.\C:", which opens the volume device. The trailing
            // backslash is trimmed because "\\.\C:\" would name the root directory instead of the
            // volume.
            using(SafeFileHandle volumeHandle = Win32.CreateFileW(DevicePrefix + volume.TrimEnd('\\'), Win32.FileAccess.GenericRead,
                Win32.FileShare.Read | Win32.FileShare.Write, IntPtr.Zero, Win32.CreationDisposition.OpenExisting, Win32.FileAttributes.ReadOnly, IntPtr.Zero)) {
                    
                    Int32 outBufferSize = Marshal.SizeOf(typeof(Win32.NTFS_VOLUME_DATA_BUFFER));
                    IntPtr outBuffer = Marshal.AllocHGlobal(outBufferSize);
                    UInt32 bytesReturned = 0;

                    //Get the volume data
                    if (!Win32.DeviceIoControl(
                        volumeHandle, Win32.FSCTL_GET_NTFS_VOLUME_DATA, IntPtr.Zero, 0, outBuffer, (UInt32)outBufferSize, out bytesReturned, IntPtr.Zero)) {
                        Marshal.FreeHGlobal(outBuffer);
                        Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
                    }
                    Win32.NTFS_VOLUME_DATA_BUFFER volumeData = (Win32.NTFS_VOLUME_DATA_BUFFER)Marshal.PtrToStructure(outBuffer, typeof(Win32.NTFS_VOLUME_DATA_BUFFER));
                    Marshal.FreeHGlobal(outBuffer);
                    return volumeData;
            }
        }

        /// <summary>
        /// Gets all physical volumes on a system
        /// </summary>
        /// <returns>IEnumerable&lt;string&gt; list with all file system volumes</returns>
        public static List<string> GetVolumes() {
            StringBuilder builder = new StringBuilder(1024, 1024);
            List<string> list = new List<string>();
            // -1 is INVALID_HANDLE_VALUE. Each name returned is a volume GUID path of the form
            // "\\?\Volume{...}\".
            IntPtr handle = Win32.FindFirstVolumeW(builder, 1024);
            if (handle.ToInt32() == -1)
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            do {
                list.Add(builder.ToString());
            } while (Win32.FindNextVolumeW(handle, builder, 1024));
            if (!Win32.FindVolumeClose(handle))
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            return list;
        }

        public static Win32.FileAttributes ClearAttribs(string path) {
            Win32.FileAttributes attribs = GetFileAttributes(path);
            // Hidden and ReadOnly are cleared so that DeleteFileW and RemoveDirectoryW do not fail
            // on read-only entries. The new attributes are returned.
            attribs = attribs & ~Win32.FileAttributes.Hidden & ~Win32.FileAttributes.ReadOnly;
            SetFileAttributes(path, attribs);
            return attribs;
        }

        public static void SafeDeletePath(string path) {
            // GetFSEntryInfo describes the entry itself, so mount points, symbolic links and other
            // reparse directories are removed as links without recursing into their targets.
            FSEntryInfo info = GetFSEntryInfo(path);
            if (info.IsDirectory) {
                if (info.IsMountPoint) {
                    if (!Win32.RemoveDirectoryW(path)) Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
                } else if (info.IsSymbolicLink) {
                    ClearAttribs(path);
                    if (!Win32.RemoveDirectoryW(path)) Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
                } else if (info.IsReparsePoint) {
                    if (!Win32.RemoveDirectoryW(path)) Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
                } else {
                    // Only a plain directory is emptied, child by child and depth first, before it
                    // can be removed. Children are rebuilt from Name so each is deleted under the
                    // path being processed.
                    foreach (FSEntryInfo child in FileSystem.GetEntries(path)) {
                        FileSystem.SafeDeletePath(Path.Combine(path, child.Name));
                    }
                    ClearAttribs(path);
                    if (!Win32.RemoveDirectoryW(path)) Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
                }
            } else {
                //Remove hidden and readonly attrs.
                ClearAttribs(path);
                if (!Win32.DeleteFileW(path)) Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            }
        }
        public static string GetVolumeForPath(string path) {
            if (path == null || path.Length <= 0) throw new ArgumentException("path cannot be empty or null.");
            StringBuilder builder = new StringBuilder(Win32.MAX_PATH);
            // Returns the mount point that holds the path, ending in a backslash, for example
            // "C:\" for "C:\dir\file".
            if (!Win32.GetVolumePathNameW(path, builder, (uint)builder.Capacity)) Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            return builder.ToString();
        }
        public const string DevicePrefix = "\\\\.\\";
        public const string RawDrivePrefix = "\\\\.\\PhysicalDrive";
        /// <summary>
        /// Paths with this prefix are passed to the Win32 calls without further parsing.
        /// </summary>
        public const string ExtPathPrefix = "\\\\?\\";
    }

}
