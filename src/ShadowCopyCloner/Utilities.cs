/*
 * Clones NTFS volumes and makes a cloned disk bootable, using static helpers that query WMI, call
 * Win32 through the Win32 class, run diskpart and bcdedit, and read and write raw sectors of
 * \\.\PhysicalDriveN devices. CloneDirectory walks a source tree with an explicit stack and
 * mirrors it into a target. It reports progress through the delegates declared near the end and
 * keeps a map of hard links, so linked files are recreated as links. MakeBootable first uses the
 * lookups for disk number, partition index and offset, signature and serial number. It then copies
 * boot files and generalizes the BCD store, takes the target disk offline, stamps the source's
 * identifiers onto it with the raw writers, marks its partition active, brings it back online and
 * finds its new drive letter through a cookie file. ReportFatalException writes a crash report to
 * the system drive's root, optionally posts it with HttpPost, and ends the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Management;
using Microsoft.Win32.SafeHandles;
using WELLEVIK;
namespace ShadowCopyCloner
{
    /// <summary>
    /// Holds only static members and nested types and has no fields, so each call depends only on
    /// its arguments and on the machine's disks, WMI and child processes.
    /// </summary>
    class Utilities
    {
        #region Error Handlers
        /// <summary>
        /// Raised by MakeBootable when the source and target drives map to the same physical disk
        /// path.
        /// </summary>
        public class MakeBootableSameHDDException : Exception
        {
            public MakeBootableSameHDDException() : base() { }
        }

        /// <summary>
        /// Raised by MakeBootable when the target's physical disk is the one holding
        /// Environment.SystemDirectory.
        /// </summary>
        public class MakeBootableSystemHDDException : Exception
        {
            public MakeBootableSystemHDDException() : base() { }
        }

        /// <summary>
        /// Raised by MakeBootable when MbrIsValid rejects the source disk or the target disk.
        /// </summary>
        public class MakeBootableInvalidMBRException : Exception
        {
            public MakeBootableInvalidMBRException() : base() { }
        }

        /// <summary>
        /// Raised by MakeBootable when a partition other than the target partition is already
        /// marked active on the target disk.
        /// </summary>
        public class MakeBootableOtherActivePartitionException : Exception
        {
            public MakeBootableOtherActivePartitionException() : base() { }
        }

        /// <summary>
        /// Raised by MakeBootable when bootmgr or the Boot directory cannot be copied from the
        /// shadow copy of the System Reserved volume.
        /// </summary>
        public class MakeBootableCouldNotCopySystemReservedPartitionException : Exception
        {
            public MakeBootableCouldNotCopySystemReservedPartitionException() : base() { }
        }

        /// <summary>
        /// Raised by MakeBootable when no boot data is found. On Windows 6 and later that means no
        /// System Reserved volume and no bootmgr plus Boot on the target; before that it means no
        /// Boot.ini on either drive.
        /// </summary>
        public class MakeBootableCouldNotFindBootDataException : Exception
        {
            public MakeBootableCouldNotFindBootDataException() : base() { }
        }

        /// <summary>
        /// Raised by MakeBootable when GeneralizeBCD returns false, which happens only when
        /// starting bcdedit throws.
        /// </summary>
        public class MakeBootableCouldNotGeneralizeBCDException : Exception
        {
            public MakeBootableCouldNotGeneralizeBCDException() : base() { }
        }

        public class MakeBootableCouldNotTranslateBootIniException : Exception
        {
            public MakeBootableCouldNotTranslateBootIniException() : base() { }
        }

        /// <summary>
        /// Raised by MakeBootable when SetDiskOnlineStatus cannot take the target disk offline
        /// before the raw writes.
        /// </summary>
        public class MakeBootableFailedToOfflineDiskException : Exception
        {
            public MakeBootableFailedToOfflineDiskException() : base() { }
        }

        /// <summary>
        /// Raised by MakeBootable when the target disk cannot be brought back online after the raw
        /// writes.
        /// </summary>
        public class MakeBootableFailedToOnlineDiskException : Exception
        {
            public MakeBootableFailedToOnlineDiskException() : base() { }
        }

        /// <summary>
        /// Writes a plain-text report to the root of the system drive, asks whether to upload it,
        /// and then terminates the process with exit code 0. The outer catch swallows every
        /// failure, whether in writing the file, showing the dialog or uploading, so the method
        /// always reaches the exit and never returns to its caller.
        /// </summary>
        public static void ReportFatalException(Exception e)
        {
            try
            {
                DateTime now = DateTime.Now;
                // The drive letter is the text before the first colon of the system directory, so
                // C:\Windows\system32 puts the report in C:\. The file name carries the current
                // time down to seconds.
                string reportPath = Environment.SystemDirectory.Split(new char[] { ':' })[0] + ":\\" + "SCCCrashReport" + String.Format("{0: M-d-yyyy hh mm ss tt}", now) + ".txt";

                string report = "SCC Crash Report " + now + Environment.NewLine;

                report += "Windows Version: " + Environment.OSVersion.VersionString + Environment.NewLine;
                // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so this line shows
                // the process bitness, 32 or 64, not that of the operating system.
                report += "Detected Bitness: " + (IntPtr.Size * 8) + Environment.NewLine;

                report += "User Comments:" + Environment.NewLine + Environment.NewLine + Environment.NewLine;

                report += "Exception Trace:" + Environment.NewLine;
                // Concatenation calls Exception.ToString, which includes the type, message, inner
                // exceptions and stack trace.
                report += e;

                StreamWriter sw = new StreamWriter(reportPath);
                sw.WriteLine(report);
                sw.Close();
                sw.Dispose();

                // The dialog names the local report path, so the file can still be found if the
                // upload is declined or fails.
                DialogResult result = MessageBox.Show("Shadow Copy Cloner has encountered a critical error and must quit." + Environment.NewLine + "See " + reportPath + " for more information." + Environment.NewLine + Environment.NewLine + "Would you like to send a crash report to EvvoLor, LLC?", "Critical Error", MessageBoxButtons.YesNo);

                if (result == DialogResult.Yes)
                {
                    try
                    {
                        //Upload crash report

                        Dictionary<string, string> reportData = new Dictionary<string, string>();

                        reportData.Add("crashReport", report);

                        // Customer name and serial are added only when Licensing returns non-null
                        // values. Each Licensing method is called twice, once for the test and
                        // once for the value.
                        if (Licensing.GetSCCKeyCustomerName() != null)
                            reportData.Add("customerName", Licensing.GetSCCKeyCustomerName());

                        if (Licensing.GetSCCKeySerialNumber() != null)
                            reportData.Add("customerSerial", Licensing.GetSCCKeySerialNumber());

                        reportData.Add("customerVersion", Application.ProductVersion);

                        // The SCC_CRASH_REPORT_URL environment variable overrides the built-in
                        // endpoint. The text returned by HttpPost is ignored. Any failure,
                        // including a non-success HTTP status that GetResponse raises as an
                        // exception, lands in the catch below.
                        HttpPost(Environment.GetEnvironmentVariable("SCC_CRASH_REPORT_URL") ?? "https://www.scc-support.example/crashreports/sccCrashReport.php", reportData);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Failed to upload the crash report. Please send " + reportPath + " to scc@scc-support.example at your earliest convenience.");
                    }
                }
            }
            catch (Exception) { /* Out of luck! */ }
            Environment.Exit(0);

        }

        /// <summary>
        /// Sends the parameters as an application/x-www-form-urlencoded POST and returns the
        /// response body with surrounding whitespace trimmed. Keys and values are URL-encoded and
        /// joined with &amp;, so crashReport set to "a b" becomes crashReport=a+b. Connection
        /// errors and non-success statuses come out as exceptions from GetRequestStream or
        /// GetResponse, not as a null return.
        /// </summary>
        public static string HttpPost(String uri, Dictionary<String, String> parameters)
        {
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(uri);
            webrequest.ContentType = "application/x-www-form-urlencoded";
            webrequest.Method = "POST";
            webrequest.UserAgent = "Shadow Copy Cloner " + Application.ProductVersion;
            webrequest.KeepAlive = false;
            // HTTP/1.0 with keep-alive off makes one request per connection. ContentLength must be
            // set before the request stream is opened.
            webrequest.ProtocolVersion = HttpVersion.Version10;

            String postString = String.Empty;

            foreach (String key in parameters.Keys)
            {
                postString += HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(parameters[key]);
                postString += "&";
            }

            // Each pair was followed by &, so trimming removes only the trailing separator. With
            // no parameters the body is empty.
            postString = postString.TrimEnd('&');

            // ASCII is enough here because UrlEncode has already turned every non-ASCII character
            // into percent escapes.
            byte[] postBytes = System.Text.Encoding.ASCII.GetBytes(postString);
            webrequest.ContentLength = postBytes.Length;

            using (Stream requestStream = webrequest.GetRequestStream())
            {
                requestStream.Write(postBytes, 0, postBytes.Length);
            }

            WebResponse webresponse = webrequest.GetResponse();

            if (webresponse != null)
            {
                using (StreamReader reader = new StreamReader(webresponse.GetResponseStream()))
                {
                    return reader.ReadToEnd().Trim();
                }
            }
            return null;
        }
        #endregion
        #region Misc. Conversion, Hashing, 
        //Converts an exception to a slightly more readable string format
        public static String ExcToStr(Exception e)
        {
            // Only the exact runtime type is matched, so a subclass of one of the four listed
            // types falls through to the last branch. That branch appends the full type name, for
            // example Reason: System.IO.IOException.
            String message = "Reason: ";
            Type excType = e.GetType();
            if (excType == typeof(UnauthorizedAccessException))
                message += "Access Denied";
            else if (excType == typeof(System.IO.FileLoadException))
                message += "File/Directory In Use";
            else if (excType == typeof(System.IO.DirectoryNotFoundException))
                message += "Directory Not Found";
            else if (excType == typeof(System.IO.FileNotFoundException))
                message += "File Not Found";
            else
                message += excType;
            return message;
        }

        public static double BytesToKilobytes(UInt64 bytes)
        {
            // Binary units: 2048 bytes gives 2.0. The value passes through float before it is
            // widened to double, so it carries only float precision.
            return (((float)(bytes)) / (1024));
        }

        public static double BytesToMegabytes(UInt64 bytes)
        {
            // The divisor is 1024 * 1024 = 1,048,576, so 1,572,864 bytes gives 1.5.
            return (((float)(bytes)) / (1024 * 1024));
        }

        public static double BytesToGigabytes(UInt64 bytes)
        {
            // The divisor 1024 * 1024 * 1024 = 1,073,741,824 still fits in an int, so
            // 3,221,225,472 bytes gives 3.0.
            return (((float)(bytes)) / (1024 * 1024 * 1024));
        }

        //Computes the MD5 hash of a string
        public static String MD5(String input)
        {
            // Hashes the ASCII bytes of the input, so each non-ASCII character is encoded as ?
            // before hashing. The 16-byte digest becomes a 32-character upper-case hex string.
            System.Security.Cryptography.MD5CryptoServiceProvider x = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] bs = System.Text.Encoding.ASCII.GetBytes(input);
            bs = x.ComputeHash(bs);
            String s = "";
            foreach (byte b in bs)
            {
                s += b.ToString("x2").ToUpper();
            }
            return s;
        }

        //Converts an array of bytes into an organized hex dump format
        public static String HexDump(byte[] bytes)
        {
            string s = "";
            // max is the number of digits in the array length and sets the width of the offset
            // column. For 20 bytes it is 2, so rows start with " 0: " and "16: ".
            int max = bytes.Length.ToString().Length;

            for (int i = 0; i < bytes.Length; ++i)
            {
                // Every 16th byte starts a new row with its decimal offset, every 4th byte within
                // a row gets a double space and the rest get a single space, giving four groups of
                // four bytes per row.
                if ((i % 16) == 0)
                    s += Environment.NewLine + i.ToString().PadLeft(max) + ": " + bytes[i].ToString("X2");
                else if ((i % 4) == 0)
                    s += "  " + bytes[i].ToString("X2");
                else
                    s += " " + bytes[i].ToString("X2");
            }

            // The first row also began with a newline, which TrimStart removes. An empty array
            // yields an empty string.
            return (s.TrimEnd()).TrimStart(Environment.NewLine.ToCharArray());
        }

        //Determines if a volume belongs to the system drive.
        public static bool VolumeIsCurrentSystem(String volume)
        {
            // Both paths are reduced to their volume by FileSystem.GetVolumeForPath and compared
            // case-insensitively through ToUpper, so any path on the system volume returns true.
            String volToCheck = FileSystem.GetVolumeForPath(volume);
            String sysVol = FileSystem.GetVolumeForPath(Environment.SystemDirectory);
            return volToCheck.ToUpper() == sysVol.ToUpper();
        }

        //Determines if the current user is an administrator
        public static bool CurrentUserIsAdministrator()
        {
            // Under User Account Control a non-elevated process holds a filtered token, so this
            // returns false there even for an administrator account. Any exception also gives
            // false.
            try
            {
                WindowsIdentity id;
                id = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(id);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only a 32-bit process on 64-bit Windows, the one that is redirected, calls the API.
        /// Otherwise the method reports success with IntPtr.Zero, which RevertWow64Redirection
        /// also accepts.
        /// </summary>
        public static bool DisableWow64Redirection(out IntPtr oldValue)
        {
            // A major version of 5 or more, a 64-bit operating system and a 4-byte IntPtr together
            // identify a 32-bit process under WOW64. Redirection is switched per thread, so the
            // matching revert must run on the same thread.
            if (Environment.OSVersion.Version.Major >= 5 && Environment.Is64BitOperatingSystem && IntPtr.Size == 4)
            {
                IntPtr v = IntPtr.Zero;
                bool flag = Win32.Wow64DisableWow64FsRedirection(ref v);
                oldValue = v;
                return flag;
            }
            else
            {
                oldValue = IntPtr.Zero;
                return true;
            }
        }

        public static bool RevertWow64Redirection(IntPtr oldValue)
        {
            // Uses the same test as DisableWow64Redirection, so an IntPtr.Zero that came from its
            // no-op branch is never passed to the API.
            if (Environment.OSVersion.Version.Major >= 5 && Environment.Is64BitOperatingSystem && IntPtr.Size == 4)
            {
                return Win32.Wow64RevertWow64FsRedirection(oldValue);
            }
            else
                return true;
        }

        public static void SetPrivilege(String privilegeName, bool enablePrivelege)
        {
            //First Enable The Privilege
            IntPtr token;
            // Switches one named privilege in the current process token, such as
            // SeBackupPrivilege. It can only enable privileges the token already holds. Every
            // Win32 failure is turned into an exception built from the last error.
            if (Win32.OpenProcessToken(Win32.GetCurrentProcess(), Win32.TokenAccessRights.AdjustPrivileges, out token) == false)
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());

            Win32.TOKEN_PRIVILEGES t_privilege;
            Win32.LUID o_luid;
            if (Win32.LookupPrivilegeValueW(null, privilegeName, out o_luid) == false)
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());

            // A single privilege entry: attributes are SE_PRIVILEGE_ENABLED to enable and 0 to
            // disable.
            t_privilege.PrivilegeCount = 1;
            t_privilege.Luid = o_luid;
            if (enablePrivelege)
                t_privilege.Attributes = Win32.SE_PRIVILEGE_ENABLED;
            else
                t_privilege.Attributes = 0;
            // A zero buffer length and null pointers are passed because the previous token state
            // is not wanted.
            if (Win32.AdjustTokenPrivileges(token, false, ref t_privilege, 0, IntPtr.Zero, IntPtr.Zero) == false)
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());

            // AdjustTokenPrivileges reports success even when the privilege is absent from the
            // token and sets ERROR_NOT_ALL_ASSIGNED as the last error. This second check is what
            // detects a privilege the token does not hold.
            if (Marshal.GetLastWin32Error() == Win32.ERROR_NOT_ALL_ASSIGNED)
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
        }

        //Sets whether or not the current thread runs in background I/O mode
        public static void SetThreadBackgroundIoMode(bool background)
        {
            // Background I/O mode exists only from Windows 6 onward, and on older versions the
            // call does nothing. It applies to the calling thread, so begin and end must be issued
            // on the same thread.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                int newValue;

                if (background)
                    newValue = Win32.THREAD_MODE_BACKGROUND_BEGIN;
                else
                    newValue = Win32.THREAD_MODE_BACKGROUND_END;

                if (Win32.SetThreadPriority(Win32.GetCurrentThread(), newValue) == false)
                    Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            }
        }
        #endregion
        #region Disk, Partition and Volume APIs

        //Gets the volume label of a drive
        public static string GetVolumeLabel(string drive)
        {
            DriveInfo info = new DriveInfo(drive);
            return info.VolumeLabel;
        }

        //Determines if a drive will be backed up by SCC2
        public static bool IsValidSCCDrive(string drive)
        {
            DriveInfo info = new DriveInfo(drive);
            // Only fixed drives formatted NTFS pass. Because the test short-circuits, DriveFormat
            // is read only after DriveType has proved to be Fixed.
            if ((info.DriveType == DriveType.Fixed) && (info.DriveType != DriveType.CDRom) && (info.DriveType != DriveType.NoRootDirectory) && (info.DriveType != DriveType.Network) && (info.DriveFormat == "NTFS"))
                return true;
            else
                return false;
        }

        //Determines if a drive is a network drive
        public static bool IsNetworkDrive(string drive)
        {
            DriveInfo info = new DriveInfo(drive);
            return info.DriveType == DriveType.Network;
        }

        //Escapes a value for use inside a quoted WQL string
        private static string EscapeWqlString(string value)
        {
            // Backslashes are doubled first and quotes escaped second, so the backslashes added
            // for quotes are not doubled again. A device path \\.\PhysicalDrive0 becomes
            // \\\\.\\PhysicalDrive0.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        //Gets the BIOS drive number of a drive (ex: drive C is first bios drive so this method would return 0)
        public static int GetDiskId(string driveLetter)
        {
            // -1 means not found, because a real DiskIndex is never negative.
            int myDiskNum = -1;

            //This will return just the first character
            driveLetter = (driveLetter.Split(new Char[] { ':' }))[0] + ":";

            // Input such as C, C: or C:\ is cut at the first colon and normalized to C:, the
            // DeviceID form of Win32_LogicalDisk. The association yields the partitions behind the
            // logical disk, and only the first one's DiskIndex is used; that number is the N in
            // \\.\PhysicalDriveN.
            foreach (ManagementObject o in new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + EscapeWqlString(driveLetter) + "'} WHERE AssocClass = Win32_LogicalDiskToPartition").Get())
            {
                myDiskNum = Convert.ToInt32(o["DiskIndex"]);
                break;
            }

            // A letter with no partition association, such as a network or unmounted drive, ends
            // here with an exception instead of returning -1.
            if (myDiskNum < 0)
                throw new Exception("Failed to find physical disk number for drive " + driveLetter);

            return myDiskNum;
        }

        //Gets the partition number of a drive on its containing hard drive (ex: C: is first partition on its hard drive so this method would return 0)
        public static int GetPartitionNumber(string driveLetter)
        {
            // -2 is returned when no partition is associated. It never equals a real index or the
            // -1 that GetActivePartition uses for none.
            int value = -2;

            driveLetter = (driveLetter.Split(new Char[] { ':' }))[0] + ":";

            foreach (ManagementObject o in new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + EscapeWqlString(driveLetter) + "'} WHERE AssocClass = Win32_LogicalDiskToPartition").Get())
            {
                // Index is the 0-based position of the partition on its disk. The first
                // association found is used.
                value = Convert.ToInt32(o["Index"]);
                break;
            }
            return value;
        }

        //Gets the starting byte of a drive's partition on its containing hard drive
        public static ulong GetPartitionOffset(string driveLetter)
        {

            // Stays 0 when the letter has no associated partition, so callers cannot tell that
            // case from a partition starting at byte 0.
            ulong offset = 0;

            //This will return just the first character
            driveLetter = (driveLetter.Split(new Char[] { ':' }))[0] + ":";

            ManagementObjectCollection partitions = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + EscapeWqlString(driveLetter) + "'} WHERE AssocClass = Win32_LogicalDiskToPartition").Get();
            foreach (ManagementObject partition in partitions)
            {
                new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition["DeviceID"] + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition").Get();
                // StartingOffset counts bytes from the start of the physical disk. The loop stops
                // after the first partition, and the collection is then disposed.
                offset = Convert.ToUInt64(partition["StartingOffset"]);
                break;
            }
            partitions.Dispose();
            return offset;
        }

        //Gets the block size of a disk
        public static uint GetDiskBlockSize(string pDisk)
        {
            // Binds directly to the Win32_DiskDrive instance whose DeviceID is the device path,
            // such as \\.\PHYSICALDRIVE0. Get loads its properties, and BytesPerSector is the
            // sector size the raw readers and writers align to.
            using (ManagementObject mo = new ManagementObject(@"Win32_DiskDrive.DeviceID='" + EscapeWqlString(pDisk) + @"'"))
            {
                mo.Get();
                return Convert.ToUInt32(mo["BytesPerSector"]);
            }
        }

        //Reads bytes directly from a disk at a specified position and count
        public static byte[] ReadRawDisk(string diskId, long startByte, int byteCount, LogUpdateFunc logFunc)
        {
            // Raw physical-drive handles accept only transfers that start on a sector boundary and
            // span whole sectors, so the read is widened to whole blocks and the wanted bytes are
            // cut out afterwards. Example with 512-byte blocks: startByte 450 and byteCount 1 give
            // startBlock 0 and blockCount 0, raised to 1, so 512 bytes are read from byte 0 and
            // the byte at index 450 is returned. The block count comes from byteCount alone, so
            // the requested range must fit in those blocks.
            int blockSize = (int)GetDiskBlockSize(diskId);
            long startBlock = startByte / blockSize;
            long blockCount = byteCount / blockSize;
            if (blockCount < 1)
                blockCount = 1;
            byte[] readBuffer = new byte[blockCount * blockSize];

            // Opened for reading, with other handles allowed to write. The FileStream below takes
            // over the handle and closes it when disposed.
            SafeFileHandle diskHandle = Win32.CreateFileW(diskId, Win32.FileAccess.GenericRead, Win32.FileShare.Write, IntPtr.Zero, Win32.CreationDisposition.OpenExisting, Win32.FileAttributes.Normal, IntPtr.Zero);


            if (diskHandle.IsInvalid || diskHandle.IsClosed)
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            using (FileStream reader = new FileStream(diskHandle, System.IO.FileAccess.Read))
            {
                reader.Seek(startBlock * blockSize, SeekOrigin.Begin);
                reader.Read(readBuffer, 0, (int)(blockCount * blockSize));
            }
            // Position of the first wanted byte inside the first block read.
            int offset = (int)(startByte % blockSize);
            byte[] resultArray = new byte[byteCount];
            Array.Copy(readBuffer, offset, resultArray, 0, byteCount);
            return resultArray;
        }


        //Writes bytes directly to a disk at a specified position
        public static void WriteRawDisk(string diskId, long startByte, byte[] bytes, LogUpdateFunc logFunc)
        {
            // Read-modify-write: the covering blocks are read, the new bytes are laid over them at
            // the offset of startByte within the first block, and the whole blocks are written
            // back to the same position, so the bytes around the change keep their values.
            // Example: WriteDiskSignature passes 4 bytes at 440 on a 512-byte disk, so sector 0 is
            // read, bytes 440 to 443 are replaced and all 512 bytes are written back.
            int byteCount = bytes.GetLength(0);
            int blockSize = (int)GetDiskBlockSize(diskId);
            long startBlock = startByte / blockSize;
            long blockCount = byteCount / blockSize;
            if (blockCount < 1)
                blockCount = 1;
            // Windows 6 and later refuse raw writes into the sectors of a mounted volume, so
            // callers that change partition contents take the disk offline first, as MakeBootable
            // and UninitializeDrive do.
            SafeFileHandle diskHandle = Win32.CreateFileW(diskId, Win32.FileAccess.GenericRead | Win32.FileAccess.GenericWrite, Win32.FileShare.Read | Win32.FileShare.Write, IntPtr.Zero, Win32.CreationDisposition.OpenExisting, Win32.FileAttributes.Normal, IntPtr.Zero);
            if (diskHandle.IsInvalid || diskHandle.IsClosed)
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            byte[] readBuffer = new byte[blockCount * blockSize];
            using (FileStream stream = new FileStream(diskHandle, System.IO.FileAccess.ReadWrite))
            {
                stream.Seek(startBlock * blockSize, SeekOrigin.Begin);

                stream.Read(readBuffer, 0, (int)(blockCount * blockSize));
                long offset = startByte % blockSize;

                Array.Copy(bytes, 0, readBuffer, offset, byteCount);
                // Seeks back to the start of the first block, because the read moved the position
                // forward.
                stream.Seek(startBlock * blockSize, SeekOrigin.Begin);
                stream.Write(readBuffer, 0, (int)(blockCount * blockSize));
            }
        }

        //Reads the first 512 bytes of a drive's disk
        public static byte[] GetMBRBytes(string dLetter)
        {
            // Sector 0 of the physical disk holding the drive is the Master Boot Record, with the
            // partition table at 446 and the disk signature at 440.
            String diskId = @"\\.\PhysicalDrive" + GetDiskId(dLetter);
            return ReadRawDisk(diskId, 0, 512, null);
        }

        public static byte[] GetMBRBytes(uint diskNumber)
        {
            // Same as the letter overload, for a disk number already known.
            return ReadRawDisk(@"\\.\PhysicalDrive" + diskNumber, 0, 512, null);
        }

        //Reads the first 512 bytes of a drive's partition
        public static byte[] GetNTFSHeaderBytes(string dLetter)
        {
            // The first sector of the partition is its NTFS boot sector, so the read starts at the
            // partition's byte offset on the physical disk.
            String diskId = @"\\.\PhysicalDrive" + GetDiskId(dLetter);
            ulong offset = GetPartitionOffset(dLetter);
            System.Threading.Thread.Sleep(500);
            return ReadRawDisk(diskId, (long)offset, 512, null);
        }

        //Gets the disk signature of a drive's hard drive
        public static uint GetDiskSignature(string dletter)
        {
            // Follows logical disk to partition to disk drive through two WMI associations and
            // returns the Signature of the first drive found, the 32-bit MBR disk signature. It
            // returns 0 when no partition is associated, and also when the second query throws,
            // because that catch only ends the loop.
            string dl = dletter.Split(new Char[] { ':' })[0] + ":";
            uint value = 0;
            ManagementObjectCollection partitions = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + EscapeWqlString(dl) + "'} WHERE AssocClass = Win32_LogicalDiskToPartition").Get();
            foreach (ManagementObject partition in partitions)
            {
                try
                {
                    ManagementObjectCollection diskDrives = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition["DeviceID"] + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition").Get();
                    foreach (ManagementObject diskDrive in diskDrives)
                    {
                        value = Convert.ToUInt32(diskDrive["Signature"]);
                        break;
                    }
                    diskDrives.Dispose();
                    break;
                }
                catch (Exception) { break; }
            }
            partitions.Dispose();
            return value;
        }

        public static ulong GetVolumeSerialNumber(string driveLetter)
        {
            // Takes the VolumeSerialNumber reported by FileSystem.GetNTFSVolumeData and widens it
            // to ulong. MakeBootable writes this value into both boot sectors of the target.
            return (ulong)FileSystem.GetNTFSVolumeData(driveLetter).VolumeSerialNumber;
        }

        //Writes a new disk signature to a drive's hard drive
        public static void WriteDiskSignature(string pDisk, uint signature)
        {
            // BitConverter uses the machine's byte order, little-endian on Windows, which matches
            // how the MBR stores the signature in bytes 440 to 443.
            byte[] newSig = BitConverter.GetBytes(signature);
            WriteRawDisk(pDisk, 440, newSig, null);
        }

        //Writes a VSN to a drive's partition
        public static void WriteVolumeSerialNumber(string pDisk, ulong offset, ulong serialNumber)
        {
            if (pDisk.Length <= 0)
                throw new ArgumentException("pDisk cannot be empty.");
            // The NTFS boot sector keeps its 8-byte volume serial number at byte 72 (0x48), so
            // offset must be the partition's first byte on the disk, as GetPartitionOffset returns
            // it.
            byte[] newvsn = BitConverter.GetBytes(serialNumber);
            WriteRawDisk(pDisk,(long) (offset + 72), newvsn, null);
        }

        //Gets the VSN of a drive's partition's NTFS header
        public static ulong GetBackupVolumeSerialNumber(uint pDisk, uint partitionNumber, LogUpdateFunc logFunc)
        {
            // Only the four primary entries of the MBR partition table can be addressed, so
            // indices 0 to 3 are allowed.
            if (partitionNumber >= 4)
                throw new Exception("Partition number must be between 0 and 3, inclusive.");

            String pDiskPath = @"\\.\PhysicalDrive" + pDisk;

            uint blockSize = GetDiskBlockSize(pDiskPath);

            byte[] mbr = GetMBRBytes(pDisk);

            // Partition entries are 16 bytes each starting at byte 446, so entry 2 begins at 478.
            // Within an entry the starting LBA is at +8 and the sector count at +12, both 32-bit
            // little-endian.
            uint offset = 446 + (16 * partitionNumber);

            //We need to find the last sector of this partition, which contains the backup VSN

            uint startLBA = BitConverter.ToUInt32(mbr, (int)offset + 8);
            uint numSectors = BitConverter.ToUInt32(mbr, (int)offset + 12);

            // NTFS keeps a copy of its boot sector in the partition's last sector. Example: start
            // LBA 2048 and 204800 sectors of 512 bytes give (2048 + 204800 - 1) * 512 =
            // 105,905,664, and the serial is read 72 bytes past that.
            long backupVSNOffset = (long)(startLBA + numSectors - 1) * blockSize;

            byte[] backupVSN = ReadRawDisk(pDiskPath, backupVSNOffset + 72, 8, logFunc);

            return BitConverter.ToUInt64(backupVSN, 0);
        }

        /// <summary>
        /// Mirrors GetBackupVolumeSerialNumber: it finds the last sector of primary partition
        /// partitionNumber from the MBR as read now and overwrites the 8 bytes at offset 72 there.
        /// Because the MBR is read at call time, any partition table change made earlier in the
        /// same run is taken into account.
        /// </summary>
        public static void WriteBackupVolumeSerialNumber(uint pDisk, uint partitionNumber, ulong serialNumber, LogUpdateFunc logFunc)
        {
            if (partitionNumber >= 4)
                throw new Exception("Partition number must be between 0 and 3, inclusive.");

            String pDiskPath = @"\\.\PhysicalDrive" + pDisk;

            uint blockSize = GetDiskBlockSize(pDiskPath);

            byte[] mbr = GetMBRBytes(pDisk);

            uint offset = 446 + (16 * partitionNumber);

            //We need to find the last sector of this partition, which contains the backup VSN

            uint startLBA = BitConverter.ToUInt32(mbr, (int)offset + 8);
            uint numSectors = BitConverter.ToUInt32(mbr, (int)offset + 12);

            long backupVSNOffset = (long)(startLBA + numSectors - 1) * blockSize;

            WriteRawDisk(@"\\.\PhysicalDrive" + pDisk, backupVSNOffset + 72, BitConverter.GetBytes(serialNumber), logFunc);
        }

        //Determines whether a hard drive has a valid, bootable MBR
        public static bool MbrIsValid(string pDisk)
        {
            // Two checks decide the result. First, the two bytes at 510, read as a little-endian
            // 16-bit value, must equal 43605, which is 0xAA55, the boot signature stored as 55 AA.
            // Second, the type byte of the first partition entry, at 450 = 446 + 4, must not be
            // 238 (0xEE), the type of a GPT protective MBR. A disk passes only if both hold.
            try
            {
                byte[] signatureBytes = ReadRawDisk(pDisk, 510, 2, null);
                bool missingBootSignature = BitConverter.ToUInt16(signatureBytes, 0) != 43605;

                byte[] firstTypeBytes = ReadRawDisk(pDisk, 450, 1, null);
                byte firstPartitionType = firstTypeBytes[0];

                bool isGptProtective = firstPartitionType == 238;

                return !missingBootSignature && !isGptProtective;

            }
            catch (Exception)
            {
                //The app might not be running as administrator
                return false;
            }
        }

        //Gets the bootable partition number of a hard drive
        public static int GetActivePartition(string pDisk)
        {

            // Reads the boot indicator, the first byte of each 16-byte entry at 446, 462, 478 and
            // 494. Each ReadRawDisk call reads a whole sector to get its single byte.
            byte[] activePartitionBytes = new byte[4];

            activePartitionBytes[0] = ReadRawDisk(pDisk, 446, 1, null)[0];
            activePartitionBytes[1] = ReadRawDisk(pDisk, 462, 1, null)[0];
            activePartitionBytes[2] = ReadRawDisk(pDisk, 478, 1, null)[0];
            activePartitionBytes[3] = ReadRawDisk(pDisk, 494, 1, null)[0];

            // Returns the lowest entry whose indicator is 0x80; 0x00 and any other value count as
            // inactive.
            for (int i = 0; i < 4; ++i)
            {
                if (activePartitionBytes[i] == 0x80)
                    return i;
            }

            return -1; //not found
        }

        //Sets the bootable partition of a hard drive
        public static void MarkPartitionActive(string pDisk, int partition, bool active)
        {
            if (partition < 0 || partition > 3)
                throw new ArgumentException("Partition must be between 0 and 3, inclusive.");
            byte[] newstatus = new byte[1];
            if (active)
                newstatus[0] = 0x80; //Make Active
            else
                newstatus[0] = 0x00; //Remove Active

            // Only the chosen entry's indicator byte changes and the other entries keep theirs, so
            // marking one active does not clear another that is already 0x80. Entry 1 is at 446 +
            // 16 = 462.
            WriteRawDisk(pDisk, 446 + 16 * partition, newstatus, null);
        }

        //Marks a disk as online or offline for raw disk access
        public static bool SetDiskOnlineStatus(int diskNum, bool online)
        {
            // Drives diskpart through standard input: select the disk by number, put it online or
            // offline, then exit. True means only that diskpart started and exited; its output and
            // exit code are not read. Only an exception, such as diskpart failing to start, gives
            // false.
            try
            {
                Process p = new Process();
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.FileName = Environment.SystemDirectory + @"\diskpart.exe";
                p.Start();
                p.StandardInput.WriteLine("select disk " + diskNum);
                if (online)
                    p.StandardInput.WriteLine("online disk");
                else
                    p.StandardInput.WriteLine("offline disk");
                p.StandardInput.WriteLine("exit");
                p.WaitForExit();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        //Generalizes a BCD file by changing "device" to "boot"
        public static bool GeneralizeBCD(String tgtDrive)
        {
            try
            {
                // Before Windows 6 nothing runs and the result is true.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    // tgtDrive must be a root ending in a backslash, such as E:\, for this to name
                    // E:\Boot\BCD.
                    string bcdFile = tgtDrive + "Boot\\BCD";

                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = false;
                    startInfo.ErrorDialog = false;
                    startInfo.FileName = "bcdedit";
                    // Each bcdedit call works on the store file given with /store and sets one
                    // entry's device, or osdevice, element to boot, so the entry follows the
                    // partition that was booted from. The calls run one after another and each is
                    // waited for. Exit codes are not checked, so an entry missing from the store
                    // does not change the result.
                    startInfo.Arguments = "/store \"" + bcdFile + "\" /set {default} osdevice boot";

                    Process process = Process.Start(startInfo);
                    process.WaitForExit();

                    startInfo.Arguments = "/store \"" + bcdFile + "\" /set {default} device boot";

                    process = Process.Start(startInfo);
                    process.WaitForExit();

                    startInfo.Arguments = "/store \"" + bcdFile + "\" /set {bootmgr} device boot";

                    process = Process.Start(startInfo);
                    process.WaitForExit();

                    startInfo.Arguments = "/store \"" + bcdFile + "\" /set {memdiag} device boot";

                    process = Process.Start(startInfo);
                    process.WaitForExit();

                    startInfo.Arguments = "/store \"" + bcdFile + "\" /set {ntldr} device boot";

                    process = Process.Start(startInfo);
                    process.WaitForExit();

                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool UninitializeDrive(String drive)
        {
            // Returns false without touching anything when the drive is not ready or the disk
            // cannot be taken offline.
            DriveInfo info = new DriveInfo(drive);
            if (!info.IsReady)
                return false;

            uint diskNum = (uint)GetDiskId(drive);
            String diskPath = @"\\.\PhysicalDrive" + diskNum;

            if (!SetDiskOnlineStatus((int)diskNum, false))
                return false;

            // Zeroes the first 100 sectors of the whole physical disk, which include the MBR and
            // its partition table. With 512-byte sectors that is 51,200 bytes: WriteRawDisk reads
            // those 100 blocks and writes them back as all zeros.
            byte[] bytesToWrite = new byte[100 * GetDiskBlockSize(diskPath)];

            WriteRawDisk(diskPath, 0, bytesToWrite, null);

            // The result of bringing the disk back online is not checked, so true is returned even
            // if the disk stays offline.
            SetDiskOnlineStatus((int)diskNum, true);

            return true;
        }
        public static bool FixDisk(int diskNum)
        {
            try
            {
                // Runs a diskpart script on the numbered disk. CLEAN removes the partition table
                // and with it every partition. The two CONVERT commands make the disk basic and
                // MBR, and NOERR lets the script continue if either fails. One primary partition
                // filling the disk is then created, selected as partition 1 and given a drive
                // letter. No file system is created, and as with SetDiskOnlineStatus, true means
                // only that diskpart ran.
                Process p = new Process();
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.FileName = Environment.SystemDirectory + @"\diskpart.exe";
                p.Start();
                p.StandardInput.WriteLine("SELECT DISK " + diskNum);
                p.StandardInput.WriteLine("CLEAN");
                p.StandardInput.WriteLine("CONVERT BASIC NOERR");
                p.StandardInput.WriteLine("CONVERT MBR NOERR");
                p.StandardInput.WriteLine("CREATE PARTITION PRIMARY");
                p.StandardInput.WriteLine("SELECT PARTITION 1");
                p.StandardInput.WriteLine("ASSIGN");
                p.StandardInput.WriteLine("EXIT");
                p.WaitForExit();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region Recursive directory copy routines

        //Gets the combined size of all files, directories and junction points in a dir - uses NTFS file sizes, not file size on disk
        public static ulong GetPathSize(String path)
        {
            // Recurses into ordinary directories and adds up the Length of each entry. A
            // reparse-point directory such as a junction is not followed and adds only its own
            // Length, so linked trees are not counted again and link cycles cannot recurse
            // forever. A file with several hard links is counted once per link path.
            FileSystem.FSEntryInfo self = FileSystem.GetFSEntryInfo(path);
            if (self.IsDirectory && !self.IsReparsePoint)
            {
                ulong size = 0;

                var children = FileSystem.GetEntries(path);
                foreach (FileSystem.FSEntryInfo child in children)
                {
                    size += GetPathSize(child.FullPath);
                }

                return size;
            }
            else
            {
                return self.Length;
            }
        }

        //Copies a directory - unrecoverable errors will manifest as exceptions, but vague access denied messages will not (sorry)
        public static void CloneDirectory(ref bool shouldAbort,
            String srcDir, String tgtDir, String archiveRoot,
            uint bufferSize, bool synchronize, bool processSecurity, bool copyAttributes, bool useArchiveBit, bool copyDates,
            CurrentPathUpdateFunc updatePath, LogUpdateFunc updateLog, BytesScannedFunc updateBytesScanned, BytesCopiedFunc updateBytesCopied, List<string> ignorePaths, List<string> deleteIgnorePaths)
        {
            // Both roots must already exist as directories; the target is never created here.
            if (!FileSystem.DirectoryExists(srcDir))
                throw new DirectoryNotFoundException("Source directory does not exist or is not a directory.");

            if (!FileSystem.DirectoryExists(tgtDir))
                throw new DirectoryNotFoundException("Target directory does not exist or is not a directory.");

            // archiveRoot is used only to clear archive bits. Each relative path walked under
            // srcDir is appended to it, so it must have the same layout as srcDir.
            archiveRoot = archiveRoot.TrimEnd(new char[] { '\\' });

            // One buffer, bufferSize bytes long, serves every BackupData call in the walk.
            byte[] buffer = new byte[bufferSize];


            try
            {
                // The root directory itself is handled first: its data, and optionally its dates
                // and attributes, are copied and the archive bit on archiveRoot is cleared. A
                // failure here is only logged, so the walk still runs.
                FileSystem.ClearAttribs(tgtDir);

                updateBytesCopied(FileSystem.BackupData(srcDir, tgtDir, buffer, processSecurity));

                if (copyDates)
                    FileSystem.CopyFileTimes(srcDir, tgtDir);

                if (copyAttributes)
                    FileSystem.CopyFileAttributes(srcDir, tgtDir);

                if (useArchiveBit)
                    FileSystem.ClearArchiveBit(archiveRoot);
            }
            catch (Exception e)
            {
                updateLog("Failed to back up root directory data.");
                updateLog(ExcToStr(e));
                updateLog("Continuing with clone...");
            }

            // Ignore lists are matched case-insensitively against upper-cased paths relative to
            // the roots, each beginning with a backslash. A subdirectory Temp under Windows is
            // checked as \WINDOWS\TEMP.
            var upperIgnorePaths = new List<string>();
            foreach (string s in ignorePaths)
            {
                upperIgnorePaths.Add(s.ToUpper());
            }

            var upperDeleteIgnorePaths = new List<string>();
            foreach (string s in deleteIgnorePaths)
            {
                upperDeleteIgnorePaths.Add(s.ToUpper());
            }

            // Trailing backslashes are removed so that joining with relative paths, which always
            // start with a backslash, gives exactly one separator.
            string srcDirFull = FileSystem.GetFullPathName(srcDir).TrimEnd(new char[] { '\\' });
            string tgtDirFull = FileSystem.GetFullPathName(tgtDir).TrimEnd(new char[] { '\\' });

            // Maps the index that GetHardlinkData reports for a source file to the first target
            // path made or found for it, together with that target's own index. Later links to the
            // same source file are then recreated as hard links to that path.
            Dictionary<UInt64, Utilities.HardLinkData> hardLinks = new Dictionary<ulong, HardLinkData>();

            //Stack-based, non-recursive directory cloning
            Stack<string> directories = new Stack<string>();
            // Each stack item is a path relative to both roots that starts and ends with a
            // backslash; the root is a single backslash. Because a stack is used, the last
            // subdirectory found is processed first, giving a depth-first walk without recursion.
            directories.Push("\\");

            while (directories.Count > 0)
            {
                // shouldAbort is read through the ref before every directory and every entry. When
                // the caller sets its variable, the walk stops at the next check and the method
                // still finishes with updatePath("").
                if (shouldAbort)
                    break;

                string cdir = directories.Pop();

                string fsrc = srcDirFull + cdir;
                string ftgt = tgtDirFull + cdir;

                updatePath(cdir);

                // Synchronize removes target entries with no source counterpart of the same kind:
                // a target directory whose source name is missing or is a file, and a target file
                // whose source name is missing or is a directory. Names in the delete-ignore list
                // are kept.
                if (synchronize == true)
                {
                    List<FileSystem.FSEntryInfo> tgtEntries;
                    try
                    {
                        tgtEntries = FileSystem.GetEntries(ftgt);
                    }
                    catch (Exception e)
                    {
                        updateLog("Failed to get target entries for synchronize: " + ftgt);
                        updateLog(ExcToStr(e));
                        // If the target listing fails, the whole directory is skipped, including
                        // the copying of its source entries.
                        continue;
                    }

                    foreach (FileSystem.FSEntryInfo tgtEntry in tgtEntries)
                    {
                        if (shouldAbort)
                            break;

                        if (upperDeleteIgnorePaths.Contains((cdir + tgtEntry.Name).ToUpper()))
                        {
                            updateLog("Skipped Deleting: " + tgtEntry.FullPath);
                            continue;
                        }

                        string fpath = fsrc + tgtEntry.Name;

                        if ((tgtEntry.IsDirectory && !FileSystem.DirectoryExists(fpath)) || (!tgtEntry.IsDirectory && !FileSystem.FileExists(fpath)))
                        {

                            try
                            {
                                FileSystem.SafeDeletePath(tgtEntry.FullPath);
                            }
                            catch (Exception e)
                            {
                                updateLog("Failed to delete (sync): " + tgtEntry.FullPath);
                                updateLog(ExcToStr(e));
                            }
                        }
                    }
                }

                List<FileSystem.FSEntryInfo> entries;
                try
                {
                    // A source directory that cannot be listed is logged and skipped, and its
                    // subtree is not visited.
                    entries = FileSystem.GetEntries(fsrc);
                }
                catch (Exception e)
                {
                    updateLog("Failed to get FS entries: " + fsrc);
                    updateLog(ExcToStr(e));
                    continue;
                }

                foreach (FileSystem.FSEntryInfo entry in entries)
                {
                    if (shouldAbort)
                        break;

                    // An ignored directory is neither copied nor pushed, so its whole subtree is
                    // skipped.
                    if (upperIgnorePaths.Contains((cdir + entry.Name).ToUpper()))
                    {
                        updateLog("Ignored: " + entry.FullPath);
                        continue;
                    }

                    // Invalid dates do not stop the copy. For directories they force the data to
                    // be copied again below, and for files they rule out the up-to-date shortcut.
                    if (!entry.DatesValid)
                        updateLog("Warning: Invalid dates on " + entry.FullPath);

                    string t_path = ftgt + entry.Name;

                    if (entry.IsDirectory)
                    {
                        // Mount points and directory symbolic links are recreated as links. Any
                        // existing target is deleted, an empty directory is made, its data and
                        // metadata are copied, and ReparsePoint.Copy then applies the reparse
                        // data. These directories are never pushed, so the walk does not descend
                        // through them.
                        if (entry.IsMountPoint || entry.IsSymbolicLink)
                        {
                            if (FileSystem.FileExists(t_path) || FileSystem.DirectoryExists(t_path))
                            {
                                try
                                {
                                    FileSystem.SafeDeletePath(t_path);
                                }
                                catch (Exception e)
                                {
                                    updateLog("Failed to delete: " + t_path);
                                    updateLog(ExcToStr(e));
                                    continue;
                                }
                            }

                            try
                            {
                                FileSystem.CreateDirectory(t_path);
                                FileSystem.ClearAttribs(t_path);

                                updateBytesCopied(FileSystem.BackupData(entry.FullPath, t_path, buffer, processSecurity));

                                if (copyDates)
                                    FileSystem.CopyFileTimes(entry.FullPath, t_path);

                                if (copyAttributes)
                                    FileSystem.CopyFileAttributes(entry.FullPath, t_path);

                                ReparsePoint.Copy(entry.FullPath, t_path);
                            }
                            catch (Exception e)
                            {
                                updateLog("Failed to copy reparse dir: " + t_path);
                                updateLog(ExcToStr(e));
                                continue;
                            }
                        }
                        else if (entry.IsReparsePoint)
                        {
                            // Any other type of directory reparse point is left out of the target
                            // entirely.
                            updateLog("Skipped unsupported reparse directory: " + entry.FullPath);
                            continue;
                        }
                        else
                        {
                            // A plain source directory needs a plain target directory. A target
                            // file of that name is removed, a target mount point or symbolic link
                            // is removed, and a target with an unknown reparse type makes the
                            // entry be skipped.
                            if (FileSystem.FileExists(t_path))
                            {
                                try
                                {
                                    FileSystem.SafeDeletePath(t_path);
                                }
                                catch (Exception e)
                                {
                                    updateLog("Failed to delete (for mkdir): " + t_path);
                                    updateLog(ExcToStr(e));
                                    continue;
                                }
                            }
                            else if (FileSystem.DirectoryExists(t_path))
                            {
                                FileSystem.FSEntryInfo tinfo;
                                try
                                {
                                    tinfo = FileSystem.GetFSEntryInfo(t_path);
                                }
                                catch (Exception e)
                                {
                                    updateLog("Could not get target dir info: " + t_path);
                                    updateLog(ExcToStr(e));
                                    continue;
                                }

                                if (tinfo.IsMountPoint || tinfo.IsSymbolicLink)
                                {
                                    try
                                    {
                                        FileSystem.SafeDeletePath(t_path);
                                    }
                                    catch (Exception e)
                                    {
                                        updateLog("Failed to delete (for mkdir): " + t_path);
                                        updateLog(ExcToStr(e));
                                        continue;
                                    }
                                }
                                else if (tinfo.IsReparsePoint)
                                {
                                    updateLog("Unrecognized directory reparse point: " + t_path);
                                    continue;
                                }
                            }


                            // mkdirOp records that the directory was just made, which forces its
                            // data and metadata to be copied.
                            bool mkdirOp = false;

                            if (!FileSystem.DirectoryExists(t_path))
                            {
                                try
                                {
                                    FileSystem.CreateDirectory(t_path);
                                    mkdirOp = true;
                                }
                                catch (Exception e)
                                {
                                    updateLog("Failed to mkdir: " + t_path);
                                    updateLog(ExcToStr(e));
                                    continue;
                                }
                            }


                            try
                            {
                                DateTime a = new DateTime();
                                DateTime m = new DateTime();
                                DateTime w = new DateTime();
                                FileSystem.GetFileTimes(t_path, ref a, ref m, ref w);
                                // Directory data is copied again when the source dates are
                                // invalid, the directory is new, the source's LastModified is
                                // later than w from GetFileTimes, or useArchiveBit is on and the
                                // source has its archive bit set. Otherwise only the push below
                                // happens.
                                if (!entry.DatesValid || mkdirOp || (entry.LastModified > w || (((entry.Attributes & Win32.FileAttributes.Archive) == Win32.FileAttributes.Archive) && useArchiveBit != false)))
                                {

                                    FileSystem.ClearAttribs(t_path);

                                    updateBytesCopied(FileSystem.BackupData(entry.FullPath, t_path, buffer, processSecurity));

                                    if (copyDates)
                                        FileSystem.CopyFileTimes(entry.FullPath, t_path);

                                    if (copyAttributes)
                                        FileSystem.CopyFileAttributes(entry.FullPath, t_path);

                                    if (useArchiveBit)
                                        FileSystem.ClearArchiveBit(archiveRoot + cdir + entry.Name);
                                }
                            }
                            catch (Exception e)
                            {
                                updateLog("Failed to copy dir data: " + entry.FullPath);
                                updateLog(ExcToStr(e));
                            }

                            // The push happens even when the data copy above failed, so the
                            // directory's contents are still cloned.
                            directories.Push((cdir + entry.Name) + "\\");
                        }
                    }
                    else
                    {
                        try
                        {
                            // Every non-directory source entry is counted as scanned, by its size
                            // on disk, before deciding whether to copy it.
                            updateBytesScanned(FileSystem.GetFileSizeOnDisk(entry.FullPath));
                        }
                        catch (Exception e)
                        {
                            updateLog("Failed to get file size on disk: " + entry.FullPath);
                            updateLog(ExcToStr(e));
                        }

                        UInt64 sourceIndex = 0;
                        // linkCount defaults to 1, so a file whose link data cannot be read is
                        // treated as having a single link, with sourceIndex left at 0.
                        UInt32 linkCount = 1;
                        try
                        {
                            linkCount = FileSystem.GetHardlinkData(entry.FullPath, out sourceIndex);
                        }
                        catch (Exception e)
                        {
                            updateLog("Failed to get link count: " + entry.FullPath);
                            updateLog(ExcToStr(e));
                        }

                        if (FileSystem.FileExists(t_path))
                        {
                            FileSystem.FSEntryInfo tinfo;
                            try
                            {
                                tinfo = FileSystem.GetFSEntryInfo(t_path);
                            }
                            catch (Exception e)
                            {
                                updateLog("Failed to get target file info: " + t_path);
                                updateLog(ExcToStr(e));
                                continue;
                            }

                            // An existing target file is kept only if both sides have valid dates,
                            // the source is not newer, both or neither are reparse points, and the
                            // lengths match. When useArchiveBit is on, the source's archive bit
                            // must also be clear.
                            if (entry.DatesValid && tinfo.DatesValid && (entry.LastModified <= tinfo.LastModified && entry.IsReparsePoint == tinfo.IsReparsePoint && entry.Length == tinfo.Length))
                            {
                                if ((((entry.Attributes & Win32.FileAttributes.Archive) != Win32.FileAttributes.Archive) && useArchiveBit != false) || (!useArchiveBit))
                                {
                                    UInt64 targetIndex = 0;
                                    UInt32 targetLinkCount = 1;
                                    try
                                    {
                                        targetLinkCount = FileSystem.GetHardlinkData(tinfo.FullPath, out targetIndex);
                                    }
                                    catch (Exception e)
                                    {
                                        updateLog("Failed to get target link count: " + tinfo.FullPath);
                                        updateLog(ExcToStr(e));
                                    }

                                    // With a single link on both sides, the file is up to date. A
                                    // single-link source whose target has more links falls through
                                    // and is rewritten as a separate file.
                                    if (linkCount == 1)
                                    {
                                        if (targetLinkCount == 1)
                                            continue;
                                    }
                                    else //More than one link
                                    {
                                        // For a source with several links, the first link met
                                        // claims the existing target as its recorded copy and is
                                        // skipped. A later link is skipped only if its target
                                        // already has that same index, meaning it is already
                                        // linked to the recorded copy; otherwise it is recreated
                                        // below as a link.
                                        if (hardLinks.ContainsKey(sourceIndex))
                                        {
                                            if (hardLinks[sourceIndex].TargetFileIndex == targetIndex)
                                                continue;
                                        }
                                        else
                                        {
                                            HardLinkData hld;
                                            hld.TargetPath = ftgt + entry.Name;
                                            hld.TargetFileIndex = targetIndex;
                                            hardLinks.Add(sourceIndex, hld);
                                            continue;
                                        }
                                    }
                                }
                            }
                        }

                        //if we get here, we need to add this file, whether by copy or hard link

                        if (FileSystem.FileExists(t_path) || FileSystem.DirectoryExists(t_path))
                        {
                            // Whatever occupies the target path, file or directory, is removed so
                            // the entry can be recreated. If the removal fails, the entry is
                            // skipped.
                            try
                            {
                                FileSystem.SafeDeletePath(t_path);
                            }
                            catch (Exception e)
                            {
                                updateLog("Failed to delete (for mkfile): " + t_path);
                                updateLog(ExcToStr(e));
                                continue;
                            }
                        }


                        // A later link to an already cloned source file becomes a hard link to the
                        // recorded target path. Links share one file record, so data and dates
                        // come with the link, and only attributes are copied afterward.
                        if (linkCount > 1 && hardLinks.ContainsKey(sourceIndex))
                        {
                            String target = hardLinks[sourceIndex].TargetPath;

                            try
                            {
                                FileSystem.CreateHardlink(t_path, target);

                                if (copyAttributes)
                                    FileSystem.CopyFileAttributes(entry.FullPath, t_path);
                            }
                            catch (Exception e)
                            {
                                updateLog("Failed to create hardlink: " + t_path);
                                updateLog("Link Target: " + target);
                                updateLog(ExcToStr(e));
                            }
                            // The continue also runs after a failure, so the entry is left absent
                            // rather than copied as a separate file.
                            continue;
                        }



                        // A file symbolic link is copied like a file, and ReparsePoint.Copy then
                        // sets its reparse data. Attributes are cleared before CopyFileTimes and
                        // replaced with the source's by CopyFileAttributes when copyAttributes is
                        // set.
                        if (entry.IsSymbolicLink)
                        {
                            try
                            {
                                updateBytesCopied(FileSystem.BackupData(entry.FullPath, t_path, buffer, processSecurity));

                                if (copyDates)
                                {
                                    FileSystem.ClearAttribs(t_path);
                                    FileSystem.CopyFileTimes(entry.FullPath, t_path);
                                }

                                if (copyAttributes)
                                    FileSystem.CopyFileAttributes(entry.FullPath, t_path);

                                ReparsePoint.Copy(entry.FullPath, t_path);

                                if (useArchiveBit)
                                    FileSystem.ClearArchiveBit(archiveRoot + cdir + entry.Name);

                                // For a source with several links, the new target's own index is
                                // recorded so that later links to the same source become hard
                                // links to this path.
                                if (linkCount > 1)
                                {
                                    UInt64 index;
                                    FileSystem.GetHardlinkData(t_path, out index);
                                    HardLinkData hld;
                                    hld.TargetPath = ftgt + entry.Name;
                                    hld.TargetFileIndex = index;
                                    hardLinks.Add(sourceIndex, hld);
                                }
                            }
                            catch (Exception e)
                            {
                                updateLog("Failed to copy symlink: " + entry.FullPath);
                                updateLog(ExcToStr(e));
                            }
                            continue;
                        }



                        // Other reparse file types are not copied, and a target deleted above
                        // stays absent.
                        if (entry.IsReparsePoint)
                        {
                            updateLog("Skipped unsupported reparse file: " + entry.FullPath);
                            continue;
                        }
                        else
                        {
                            try
                            {
                                // BackupData returns the number of bytes it copied, which is
                                // reported as progress.
                                updateBytesCopied(FileSystem.BackupData(entry.FullPath, t_path, buffer, processSecurity));

                                if (copyDates)
                                {
                                    FileSystem.ClearAttribs(t_path);
                                    FileSystem.CopyFileTimes(entry.FullPath, t_path);
                                }

                                if (copyAttributes)
                                    FileSystem.CopyFileAttributes(entry.FullPath, t_path);

                                if (useArchiveBit)
                                    FileSystem.ClearArchiveBit(archiveRoot + cdir + entry.Name);

                                // Add cannot meet a duplicate key here, because a source index
                                // already in the map took the hard-link branch above.
                                if (linkCount > 1)
                                {
                                    UInt64 index;
                                    FileSystem.GetHardlinkData(t_path, out index);
                                    HardLinkData hld;
                                    hld.TargetPath = ftgt + entry.Name;
                                    hld.TargetFileIndex = index;
                                    hardLinks.Add(sourceIndex, hld);
                                }
                            }
                            catch (Exception e)
                            {
                                updateLog("Failed to copy file: " + entry.FullPath);
                                updateLog(ExcToStr(e));
                            }
                        }
                    }
                }
            }
            // An empty path tells the caller the walk has ended, whether it finished or was
            // aborted.
            updatePath("");
        }

        #endregion

        #region Clone Utilities (Make bootable, volume label management, etc.)

        /// <summary>
        /// Callbacks through which CloneDirectory and MakeBootable report log lines, the relative
        /// directory in progress, and byte counts. They are called directly on the thread doing the
        /// work.
        /// </summary>
        public delegate void LogUpdateFunc(string logEntry);
        public delegate void CurrentPathUpdateFunc(string path);
        /// <summary>
        /// Both byte callbacks receive increments rather than totals; each call carries one entry's
        /// bytes.
        /// </summary>
        public delegate void BytesScannedFunc(UInt64 numBytes);
        public delegate void BytesCopiedFunc(UInt64 numBytes);

        //Makes a target drive bootable by copying the necessary boot files from the specified source drive.
        public static string MakeBootable(String srcDrive, String tgtDrive, LogUpdateFunc updateLog, CurrentPathUpdateFunc updatePath, BytesCopiedFunc updateBytesCopied, BytesScannedFunc updateBytesScanned)
        {
            // Both drives are roots ending in a backslash, such as E:\, because file names are
            // appended to them directly. This string comparison catches only identical spellings;
            // two drives on the same disk are caught by the physical-disk comparison below.
            if (srcDrive == null)
                throw new ArgumentNullException("srcDrive cannot be null");
            if (tgtDrive == null)
                throw new ArgumentNullException("tgtDrive cannot be null");

            if (srcDrive == tgtDrive)
                throw new ArgumentException("srcDrive and tgtDrive cannot be the same");

            String srcDevPath = @"\\.\PhysicalDrive" + GetDiskId(srcDrive);
            String tgtDevPath = @"\\.\PhysicalDrive" + GetDiskId(tgtDrive);
            // The system disk is found from the volume holding Environment.SystemDirectory, so a
            // target on the running system's disk is refused.
            String sysDevPath = @"\\.\PhysicalDrive" + GetDiskId(FileSystem.GetVolumeForPath(Environment.SystemDirectory));

            FileSystem.VolumeInfo voli = FileSystem.GetVolumeInfo(srcDrive);

            uint blockSize = voli.BytesPerSector;

            byte[] copyBuffer = new byte[2 * 1024 * 1024];

            if (srcDevPath == tgtDevPath)
                throw new MakeBootableSameHDDException();

            if (tgtDevPath == sysDevPath)
                throw new MakeBootableSystemHDDException();

            // Both disks must carry the MBR boot signature and must not be GPT.
            if (!Utilities.MbrIsValid(srcDevPath) || !Utilities.MbrIsValid(tgtDevPath))
                throw new MakeBootableInvalidMBRException();

            // The target disk may have no active partition (-1) or may have the target partition
            // itself active. Any other active entry stops the method before anything is written.
            int tgtActivePartition = GetActivePartition(tgtDevPath);
            int tgtPartition = GetPartitionNumber(tgtDrive);

            //if the target hard drive has a partition marked as bootable and it's not the one we're cloning then stop
            if (tgtActivePartition != tgtPartition && tgtActivePartition != -1)
                throw new MakeBootableOtherActivePartitionException();


            // On Windows 6 and later, boot files are copied only when the source partition is not
            // the active one. When it is active, this block is skipped and the target is not
            // checked for bootmgr.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                //Backup boot files to target
                if (GetActivePartition(srcDevPath) != GetPartitionNumber(srcDrive))
                {
                    updateLog("Running system is not marked active in MBR. Looking for boot data...");
                    String systemReservedDrive = null;
                    //We only want to search for a System Reserved partition if the systems' partition isn't marked active
                    //Because the Backup OS (WinPE) could have a 100MB shadow boot partition marked active as well
                    foreach (string root in FileSystem.GetVolumes())
                    {
                        // The first volume in GetVolumes order whose label is SYSTEM RESERVED or
                        // SYSTEM, in any letter case, is used. Volumes that cannot be queried are
                        // logged and passed over. The search is not limited to the source disk.
                        try
                        {
                            FileSystem.VolumeInfo info = FileSystem.GetVolumeInfo(root);

                            if (info.Label.ToUpper() == "SYSTEM RESERVED" || info.Label.ToUpper() == "SYSTEM")
                            {
                                systemReservedDrive = root;
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            updateLog("Warning: Could not get volume info for: " + root);
                            updateLog("Reason: " + ExcToStr(e));
                        }
                    }

                    if (systemReservedDrive != null)
                    {

                        updateLog("Found a System Reserved partition. Will copy boot data from there.");
                        try
                        {
                            // The boot files are read from the snapshot's root, ShadowRoot, not
                            // from the live volume.
                            using (ShadowCopyDotNet.ShadowCopy shadow = new ShadowCopyDotNet.ShadowCopy(systemReservedDrive))
                            {
                                shadow.StartService();
                                shadow.Create();
                                // Old boot files on the target are deleted first with failures
                                // ignored, so a file that is not there is not an error.
                                try
                                {
                                    FileSystem.SafeDeletePath(tgtDrive + "bootmgr");
                                }
                                catch (Exception) { }
                                try
                                {
                                    FileSystem.SafeDeletePath(tgtDrive + "BOOTSECT.BAK");
                                }
                                catch (Exception) { }
                                try
                                {
                                    FileSystem.SafeDeletePath(tgtDrive + "Boot");
                                }
                                catch (Exception) { }
                                try
                                {
                                    // copyBuffer is only scratch space for the copy. Its contents are
                                    // never written out as data.
                                    FileSystem.BackupData(shadow.ShadowRoot + "bootmgr", tgtDrive + "bootmgr", copyBuffer, true);
                                }
                                catch (Exception e)
                                {
                                    updateLog("Failed to copy critical boot file from system reserved partition: bootmgr.");
                                    updateLog("Reason: " + ExcToStr(e));
                                    throw new MakeBootableCouldNotCopySystemReservedPartitionException();
                                }

                                try
                                {
                                    // BOOTSECT.BAK is optional; a failure to copy it is only
                                    // logged.
                                    FileSystem.BackupData(shadow.ShadowRoot + "BOOTSECT.BAK", tgtDrive + "BOOTSECT.BAK", copyBuffer, true);
                                }
                                catch (Exception e)
                                {
                                    updateLog("Failed to copy non-critical boot file from system reserved partition: bootsect.bak");
                                    updateLog("Reason: " + ExcToStr(e));
                                }

                                try
                                {
                                    if (!FileSystem.DirectoryExists(tgtDrive + "Boot"))
                                        FileSystem.CreateDirectory(tgtDrive + "Boot");

                                    // The Boot folder is cloned without synchronize and with
                                    // security, attributes and dates, but without archive bits.
                                    // CloneDirectory logs per-file errors itself, so only an
                                    // exception escaping it aborts the method.
                                    bool shouldAbort = false;
                                    List<string> ignorePaths = new List<string>();
                                    List<string> deleteIgnorePaths = new List<string>();

                                    Utilities.CloneDirectory(ref shouldAbort, shadow.ShadowRoot + "Boot\\", tgtDrive + "Boot\\", systemReservedDrive, 2 * 1024 * 1024, false, true, true, false, true, updatePath, updateLog, updateBytesScanned, updateBytesCopied, ignorePaths, deleteIgnorePaths);
                                }
                                catch (Exception e)
                                {
                                    updateLog("Failed to copy Boot directory from system reserved partition.");
                                    updateLog("Reason: " + ExcToStr(e));
                                    throw new MakeBootableCouldNotCopySystemReservedPartitionException();
                                }

                                try
                                {
                                    // The Boot directory's own attributes and times are applied
                                    // after its contents, because writing the contents changes the
                                    // directory's timestamps.
                                    FileSystem.CopyFileAttributes(shadow.ShadowRoot + "Boot", tgtDrive + "Boot");
                                    FileSystem.CopyFileTimes(shadow.ShadowRoot + "Boot", tgtDrive + "Boot");
                                }
                                catch (Exception e)
                                {
                                    updateLog("Failed to copy attributes and/or timestamps for System Reserved Boot directory.");
                                    updateLog("Reason: " + ExcToStr(e));
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Every exception from the block above, including the ones raised on
                            // purpose, is logged here with this message as well and rethrown
                            // unchanged.
                            updateLog("Failed to create shadow copy of System Reserved Partition.");
                            throw;
                        }
                    }
                    else
                    {
                        updateLog("Could not find a System Reserved Partition. Seeing if boot data is in inactive Windows system partition...");

                        // Without a System Reserved volume, the target must already hold both
                        // bootmgr and the Boot directory.
                        if (!FileSystem.FileExists(tgtDrive + "bootmgr") || !FileSystem.DirectoryExists(tgtDrive + "Boot"))
                        {
                            updateLog("Your boot data is not in the Windows system partition. Sorry!");
                            throw new MakeBootableCouldNotFindBootDataException();
                        }
                        else
                        {
                            updateLog("Found boot data in Windows system partition. Going with that!");
                        }
                    }
                }
            }
            else
            {
                // Before Windows 6, a Boot.ini on either the source or the target is enough, and
                // no boot files are copied in this branch.
                if (!FileSystem.FileExists(srcDrive + "Boot.ini") && !FileSystem.FileExists(tgtDrive + "Boot.ini"))
                {
                    throw new MakeBootableCouldNotFindBootDataException();
                }
            }


            // Runs for every Windows version, but GeneralizeBCD does nothing before Windows 6.
            if (!GeneralizeBCD(tgtDrive))
                throw new MakeBootableCouldNotGeneralizeBCDException();

            // Each identifier is gathered before anything is written, and every lookup failure is
            // logged and rethrown as it is.
            int tgtDiskNum;
            try
            {
                tgtDiskNum = Utilities.GetDiskId(tgtDrive);
            }
            catch (Exception)
            {
                updateLog("Failed to get Disk ID for target drive: " + tgtDrive);
                throw;
            }

            int tgtPartitionNum;
            try
            {
                tgtPartitionNum = Utilities.GetPartitionNumber(tgtDrive);
            }
            catch (Exception)
            {
                updateLog("Failed to get partition number for target drive: " + tgtDrive);
                throw;
            }

            ulong tgtPartitionOffset;
            try
            {
                tgtPartitionOffset = Utilities.GetPartitionOffset(tgtDrive);
            }
            catch (Exception)
            {
                updateLog("Failed to get offset for target partition: " + tgtDrive);
                throw;
            }

            ulong newVSN;
            try
            {
                // The source's volume serial number and disk signature are written onto the
                // target, so the target carries the same identifiers as the source.
                newVSN = Utilities.GetVolumeSerialNumber(srcDrive);
            }
            catch (Exception)
            {
                updateLog("Failed to get volume serial number for source drive: " + srcDrive);
                throw;
            }

            uint newSig;
            try
            {
                newSig = Utilities.GetDiskSignature(srcDrive);
            }
            catch (Exception)
            {
                updateLog("Failed to get disk signature for source drive: " + srcDrive);
                throw;
            }

            // A fresh GUID written to the target's root lets the volume be recognized after the
            // offline and online cycle, when its drive letter may have changed.
            Guid sourceCookie = Guid.NewGuid();
            try
            {
                using (StreamWriter sw = new StreamWriter(tgtDrive + "SCCBackupCookie.txt"))
                {
                    sw.WriteLine(sourceCookie.ToString());
                }
            }
            catch (Exception)
            {
                updateLog("Failed to write cookie file to target: " + tgtDrive + "SCCBackupCookie.txt");
                throw;
            }

            updateLog("Taking target disk offline for raw disk write...");

            // The disk goes offline before any raw write. From here on, each write failure brings
            // the disk back online before rethrowing.
            if (!Utilities.SetDiskOnlineStatus(tgtDiskNum, false))
            {
                updateLog("Failed to take target drive (disk " + tgtDiskNum + ") offline.");
                throw new MakeBootableFailedToOfflineDiskException();
            }

            updateLog("Target disk is offline.");
            updateLog("Writing magic numbers...");

            try
            {
                // Writes the boot sector serial at partition offset + 72, then the MBR signature
                // at byte 440, then the serial in the backup boot sector in the partition's last
                // sector, whose position is read from the target's MBR.
                Utilities.WriteVolumeSerialNumber(tgtDevPath, tgtPartitionOffset, newVSN);
            }
            catch (Exception)
            {
                updateLog("Failed to write volume serial number to target. HDD: " + tgtDevPath + ", Partition Offset: " + tgtPartitionOffset);
                // The disk is brought back online before any failure from here on is rethrown.
                Utilities.SetDiskOnlineStatus(tgtDiskNum, true);
                throw;
            }
            try
            {
                Utilities.WriteDiskSignature(tgtDevPath, newSig);
            }
            catch (Exception)
            {
                updateLog("Failed to write disk signature to target: " + tgtDevPath);
                Utilities.SetDiskOnlineStatus(tgtDiskNum, true);
                throw;
            }
            try
            {
                // tgtPartitionNum must be 0 to 3, otherwise WriteBackupVolumeSerialNumber throws.
                // A -2 from GetPartitionNumber becomes 4294967294 as uint and is rejected, and the
                // catch puts the disk back online.
                Utilities.WriteBackupVolumeSerialNumber((uint)tgtDiskNum, (uint)tgtPartitionNum, newVSN, updateLog);
            }
            catch (Exception)
            {
                updateLog("Failed to write VSN to backup header. Disk " + tgtDiskNum + ", Partition " + tgtPartitionNum + ".");
                Utilities.SetDiskOnlineStatus(tgtDiskNum, true);
                throw;
            }
            updateLog("Magic numbers written.");

            updateLog("Locating target partition and marking it active...");

            // tgtPartition comes from WMI's Index, which is 0-based, so it lines up with MBR
            // entry i. If it is -2 (not found), no entry matches and nothing is marked active.
            for (int i = 0; i < 4; ++i)
            {
                if (i == tgtPartition)
                {
                    try
                    {
                        // MarkPartitionActive does not clear other entries; the earlier check
                        // already made sure no other entry is active.
                        Utilities.MarkPartitionActive(tgtDevPath, i, true);
                    }
                    catch (Exception)
                    {
                        updateLog("Failed to mark target partition active. Disk ID: " + tgtDevPath + ", Partition " + i);
                        Utilities.SetDiskOnlineStatus(tgtDiskNum, true);
                        throw;
                    }
                    break;
                }
            }

            updateLog("Target partition should be marked active now.");
            updateLog("Bringing the target disk back online...");

            // A failure to come back online is fatal here, and the disk stays offline.
            if (!Utilities.SetDiskOnlineStatus(tgtDiskNum, true))
            {
                updateLog("Failed to bring target disk (" + tgtDiskNum + ") back online.");
                throw new MakeBootableFailedToOnlineDiskException();
            }

            updateLog("Target drive should be online now.");
            updateLog("Searching for the new drive letter (max 60 seconds)...");

            // tgtDrive is cleared and becomes the result: the new root path if the cookie is
            // found, otherwise null.
            tgtDrive = null;

            bool keepSearching = true;
            DateTime startTime = DateTime.Now;
            TimeSpan maxTime = TimeSpan.FromSeconds(60);
            // Polls about once a second. Once 60 seconds have passed, keepSearching is set to
            // false but the current pass still runs, so one last scan happens after the deadline.
            while (keepSearching)
            {
                if ((DateTime.Now - startTime) > maxTime)
                    keepSearching = false;

                DriveInfo[] listDrives;
                try
                {
                    listDrives = DriveInfo.GetDrives();
                }
                catch (UnauthorizedAccessException)
                {
                    updateLog("Failed to enumerate drives due to lack of permissions.");
                    throw;
                }
                catch (IOException)
                {
                    // An IOException while enumerating drives retries at once, without the
                    // one-second sleep.
                    continue;
                }
                foreach (DriveInfo drive in listDrives)
                {
                    // Only ready drives are checked; a drive that is still mounting is seen on a
                    // later pass.
                    if (drive.IsReady)
                    {
                        bool exists = false;
                        try
                        {
                            // DriveInfo converts to its root name, such as E:\, so this is the
                            // cookie file at the drive's root.
                            exists = FileSystem.FileExists(drive + @"SCCBackupCookie.txt");
                        }
                        catch (Exception) { }

                        if (exists)
                        {
                            Guid readCookie;
                            try
                            {
                                using (StreamReader sr = new StreamReader(drive + @"SCCBackupCookie.txt"))
                                {
                                    String cookieText = sr.ReadLine();
                                    readCookie = new Guid(cookieText);
                                }
                            }
                            catch (Exception)
                            {
                                updateLog("Found backup cookie file on drive " + drive + ", but failed to read it.");
                                continue; // we couldn't read it, so really we don't know if it's right!
                            }

                            // A cookie with a different GUID, from another run, is ignored.
                            if (readCookie == sourceCookie)
                            {
                                tgtDrive = drive.RootDirectory.FullName;
                                keepSearching = false;

                                try
                                {
                                    // The cookie is removed once matched, and a failure to delete
                                    // it is only logged.
                                    FileSystem.SafeDeletePath(drive + @"SCCBackupCookie.txt");
                                }
                                catch (Exception e)
                                {
                                    updateLog("Failed to delete cookie file from target: " + drive + @"SCCBackupCookie.txt");
                                    updateLog("Reason: " + ExcToStr(e));
                                }
                                break;
                            }
                        }
                    }
                }
                Thread.Sleep(1000);
            }
            if (tgtDrive != null)
            {
                updateLog("Target re-mounted at: " + tgtDrive);
            }
            else
            {
                updateLog("Target did not re-mount within 60 seconds.");
            }

            return tgtDrive;
        }

        /// <summary>
        /// Value stored in CloneDirectory's hard-link map. It records where the first target copy
        /// of a source file with several links lives, and that copy's file index, so later links
        /// can be checked against it or linked to it.
        /// </summary>
        private struct HardLinkData
        {
            public ulong TargetFileIndex;
            public string TargetPath;
        }
        #endregion

    }
}
