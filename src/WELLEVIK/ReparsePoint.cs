namespace WELLEVIK {
    using System;
    using System.Runtime.InteropServices;
    using Microsoft.Win32.SafeHandles;

    /// <summary>
    /// Encapsulates methods for manipulating reparse points.
    /// </summary>
    internal class ReparsePoint {
        /// <summary>
        /// A utility methods for obtaining a reparse point handle based on the supplied reparse point and access mode.
        /// </summary>
        /// <param name="reparsePoint">A path to a symbolic link or junction.</param>
        /// <param name="accessMode">Access type</param>
        /// <returns>Returns a handle to the reparse point</returns>
        private static SafeFileHandle OpenReparsePoint(string reparsePoint, Win32.FileAccess accessMode) {
            // BackupSemantics lets a directory such as a junction be opened at all.
            // OpenReparsePoint opens the link itself rather than following it, so the reparse data
            // read or written belongs to the link and not to whatever it points at.
            SafeFileHandle reparsePointHandle = Win32.CreateFileW(reparsePoint, accessMode,
                Win32.FileShare.Read, IntPtr.Zero, Win32.CreationDisposition.OpenExisting,
                Win32.FileAttributes.BackupSemantics | Win32.FileAttributes.OpenReparsePoint, IntPtr.Zero);
            if (reparsePointHandle.IsInvalid || reparsePointHandle.IsClosed)
                Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
            return reparsePointHandle;
        }
        
        /// <summary>
        /// Copies one reparse point to another
        /// </summary>
        /// <param name="source">Path to source reparse point</param>
        /// <param name="target">Path to target reparse point</param>
        public static void Copy(string source, string target) {
            // The target must already exist, because it is opened with OpenExisting. The source is
            // read and the target is written with the same buffer.
            using (SafeFileHandle reparsePointHandle = OpenReparsePoint(source, Win32.FileAccess.GenericRead)) {
                using (SafeFileHandle destReparsePointHandle = OpenReparsePoint(target, Win32.FileAccess.GenericWrite)) {
                    // The buffer is exactly one ReparseDataBuffer in size, so reparse data larger
                    // than that struct makes the get call fail and throw.
                    Int32 outBufferSize = Marshal.SizeOf(typeof(Win32.ReparseDataBuffer));
                    IntPtr outBuffer = Marshal.AllocHGlobal(outBufferSize);
                    UInt32 bytesReturned = 0;
                    
                    //Get the reparse point data
                    if (!Win32.DeviceIoControl(
                        reparsePointHandle, Win32.FSCTL_GET_REPARSE_POINT, IntPtr.Zero, 0, outBuffer, (UInt32)outBufferSize, out bytesReturned, IntPtr.Zero)) {
                        Marshal.FreeHGlobal(outBuffer);
                        Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
                    }
                    // The set call sends the 8-byte header (tag 4, data length 2, reserved 2) plus
                    // the data length. For example, ReparseDataLength 100 sends 108 bytes. The
                    // struct is marshalled only to read that length; outBuffer itself is passed on
                    // unchanged.
                    Win32.ReparseDataBuffer reparseDataBuffer = (Win32.ReparseDataBuffer)Marshal.PtrToStructure(outBuffer, typeof(Win32.ReparseDataBuffer));

                    //Copy the reparse point data
                    if (!Win32.DeviceIoControl(destReparsePointHandle, Win32.FSCTL_SET_REPARSE_POINT, outBuffer, reparseDataBuffer.ReparseDataLength + 8, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero)) {
                        Marshal.FreeHGlobal(outBuffer);
                        Marshal.ThrowExceptionForHR(Win32.GetHRForLastWin32Error());
                    }
                    Marshal.FreeHGlobal(outBuffer);
                }
            }
        }
    }
}
