/*
 * Clones a volume onto another on a worker thread, copying from a Volume Shadow Copy of the source
 * and reporting log lines, paths, byte counts and completion through events. The caller constructs
 * it with paths and options, subscribes, calls Start, and may call Abort, which only sets a flag
 * that the worker polls and passes by reference to the copier. DoQuickClone opens a log on the
 * source, requests privileges, checks boot rules and space, writes config files, copies,
 * optionally makes the target bootable, then stamps backup times and copies the log to the target.
 * The static SendLastLog posts the newest log to a report server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Management;
using System.Windows.Forms;

namespace ShadowCopyCloner
{
    class QuickClone
    {
        /// <summary>
        /// Outcome of SendLastLog; each failure value names the step that stopped it: finding the
        /// file, reading it, or posting it.
        /// </summary>
        public enum QCSendLogResult
        {
            Success,
            ServerNotResponding,
            LogFileNotFound,
            LogFileAccessError,
        }

        /// <summary>
        /// Appended directly to the source volume path to form the log path, and to the target path
        /// when the log is copied at the end; SendLastLog looks for the same name on every volume.
        /// </summary>
        public const string LogFileName = "SCCQuickCloneLog.txt";
        /// <summary>
        /// Static, so it outlives the instance; set only once a run has opened its log, and
        /// SendLastLog uses it to skip the volume scan.
        /// </summary>
        public static string LastSource { get; private set; }
        /// <summary>
        /// The byte events carry no data, so handlers read BytesCopied or BytesScanned, which are
        /// updated just before each raise. Once Start has run, every event here is raised on the
        /// clone thread.
        /// </summary>
        public event EventHandler<EventArgs> BytesCopiedEvent;
        public event EventHandler<EventArgs> BytesScannedEvent;
        /// <summary>
        /// Raised at most once per run, after SpaceRequired and SpaceAvailable are set, and only if
        /// the run gets that far.
        /// </summary>
        public event EventHandler<EventArgs> SpaceRequirementsComputedEvent;
        public event EventHandler<QCLogUpdateEventArgs> LogUpdatedEvent;
        public event EventHandler<QCPathUpdatedEventArgs> PathUpdatedEvent;
        public event EventHandler<QCCompletedEventArgs> CloneCompletedEvent;
        /// <summary>
        /// Volume paths from the constructor; _tgt may be replaced by the value MakeBootable
        /// returns, and later steps treat null as a target that did not remount.
        /// </summary>
        string _src;
        string _tgt;
        bool _synchronize;
        bool _copySecurity;
        bool _copyAttributes;
        bool _useArchiveBit;
        bool _copyTimestamps;
        bool _makeBootable;
        bool _backgroundIoMode;
        /// <summary>
        /// _ignorePaths starts as the caller's list and is replaced each run by a copy plus system
        /// paths; _skippedPaths keeps the caller's list and is what the config files record.
        /// </summary>
        List<string> _ignorePaths;
        List<string> _skippedPaths;
        /// <summary>
        /// Written by Abort on the caller's thread and read by the worker; it is also passed by ref
        /// to CloneDirectory, so the callee reads this field itself rather than a copy.
        /// </summary>
        bool _shouldAbort;
        Thread _cloneThread;
        /// <summary>
        /// Opened by the worker and closed by its using block; while null, LogMessage only raises
        /// the event.
        /// </summary>
        StreamWriter _logStream;

        /// <summary>
        /// Picks a log, reads it whole and posts it with licence details and the product version,
        /// mapping every failure to a result instead of throwing. It returns Success once the post
        /// returns; a null reply leaves serverMessage at its default text.
        /// </summary>
        public static QCSendLogResult SendLastLog(out string serverMessage)
        {
            serverMessage = "Server did not respond.";

            Dictionary<string, string> parms = new Dictionary<string, string>();
            string logFile = string.Empty;

            // Find the log file
            if (LastSource == null || LastSource == string.Empty)
            {
                // No run has set LastSource: look for the log on every volume and keep the most
                // recently modified, so with an older and a newer copy the newer wins. An error on
                // one volume is swallowed and the scan goes on.
                foreach (string vol in WELLEVIK.FileSystem.GetVolumes())
                {
                    string fn = vol + LogFileName;
                    try
                    {
                        if (WELLEVIK.FileSystem.FileExists(fn))
                        {
                            if (logFile == string.Empty)
                            {
                                logFile = fn;
                            }
                            else if (WELLEVIK.FileSystem.GetFSEntryInfo(fn).LastModified > WELLEVIK.FileSystem.GetFSEntryInfo(logFile).LastModified)
                            {
                                logFile = fn;
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
            else
            {
                // Not checked for existence here; a missing file shows up as LogFileAccessError
                // from the read below.
                logFile = LastSource + LogFileName;
            }
            // Only empty when the scan found no log on any volume.
            if (logFile == null || logFile == string.Empty)
            {
                return QCSendLogResult.LogFileNotFound;
            }

            // Read the file
            try
            {
                using (var file = new StreamReader(WELLEVIK.FileSystem.OpenRead(logFile)))
                {
                    // The whole log text goes into a single form field.
                    parms.Add("qcErrorReport", file.ReadToEnd());
                }
            }
            catch (Exception)
            {
                return QCSendLogResult.LogFileAccessError;
            }

            // Send it
            if (Licensing.GetSCCKeyCustomerName() != null)
            {
                parms.Add("customerName", Licensing.GetSCCKeyCustomerName());
            }
            if (Licensing.GetSCCKeySerialNumber() != null)
            {
                parms.Add("customerSerial", Licensing.GetSCCKeySerialNumber());
            }
            parms.Add("customerVersion", Application.ProductVersion);
            try
            {
                // The environment variable, when set, replaces the default report address.
                string retVal = Utilities.HttpPost(Environment.GetEnvironmentVariable("SCC_CRASH_REPORT_URL") ?? "https://www.clone-vendor.example/crashreports/sccCrashReport.php", parms);
                if (retVal != null)
                {
                    serverMessage = retVal;
                }
                // Success means only that the post did not throw.
                return QCSendLogResult.Success;
            }
            catch (Exception)
            {
                // Any exception from the post, not only a timeout, is reported as
                // ServerNotResponding.
                return QCSendLogResult.ServerNotResponding;
            }
        }

        public QuickClone(
            string source,
            string target,
            bool synchronize,
            bool useArchiveBit,
            bool copySecurity,
            bool copyAttributes,
            bool copyTimestamps,
            bool makeBootable,
            bool backgroundIo,
            List<string> ignorePaths)
        {
            // Only the values returned here are kept; the log path, the ignored paths and both
            // config files are all built from them.
            _src = WELLEVIK.FileSystem.GetVolumeForPath(source);
            _tgt = WELLEVIK.FileSystem.GetVolumeForPath(target);
            _synchronize = synchronize;
            _copySecurity = copySecurity;
            _copyAttributes = copyAttributes;
            _useArchiveBit = useArchiveBit;
            _copyTimestamps = copyTimestamps;
            _makeBootable = makeBootable;
            _backgroundIoMode = backgroundIo;
            _shouldAbort = false;

            // A null list becomes empty, so the later copy and loops need no null check.
            if (ignorePaths != null)
                _ignorePaths = ignorePaths;
            else
                _ignorePaths = new List<string>();
            // Each run starts its ignore list again from these, the paths the caller gave.
            _skippedPaths = _ignorePaths;

            // Counters are zeroed only here; a second Start on the same object keeps adding to
            // BytesCopied and BytesScanned.
            IsRunning = false;
            SpaceRequired = 0;
            SpaceAvailable = 0;
            BytesCopied = 0;
            BytesScanned = 0;
        }
        public bool IsRunning { get; private set; }
        public ulong SpaceRequired { get; private set; }
        public ulong SpaceAvailable { get; private set; }
        public ulong BytesScanned { get; private set; }
        public ulong BytesCopied { get; private set; }

        /// <summary>
        /// Launches DoQuickClone on a new thread and returns at once; all results arrive through
        /// events.
        /// </summary>
        public void Start()
        {
            // Test and set of IsRunning happen under one lock, so two concurrent calls cannot both
            // start a worker; a call while running is ignored.
            lock (this)
            {
                // Make sure we're not already running
                if (IsRunning)
                {
                    return;
                }
                IsRunning = true;
            }

            // Cleared here, not in DoQuickClone, so an Abort left from an earlier run does not
            // stop this one.
            _shouldAbort = false;

            // Just in case we didn't exit properly
            if (_cloneThread != null)
            {
                // A leftover worker is stopped and waited for, so it is gone before the shared
                // fields and log are reused.
                _cloneThread.Abort();
                _cloneThread.Join();
                _cloneThread = null;
            }

            // Kick off the clone
            _logStream = null;
            // The log is cleared first so lines logged before DoQuickClone opens the new file go
            // only to the event, not to the previous, disposed writer.
            _cloneThread = new Thread(new ThreadStart(DoQuickClone));
            // A background thread does not keep the process alive on exit; the priority is lowered
            // below normal.
            _cloneThread.IsBackground = true;
            _cloneThread.Name = "Quick Clone Thread";
            _cloneThread.Priority = ThreadPriority.BelowNormal;
            _cloneThread.Start();
        }

        /// <summary>
        /// Cooperative: nothing stops at once. The worker checks the flag before each ignored path,
        /// before copying and before making bootable, and hands it to CloneDirectory by ref. A call
        /// when not running has no effect.
        /// </summary>
        public void Abort()
        {
            if (IsRunning)
            {
                _shouldAbort = true;
            }
        }

        /// <summary>
        /// Used directly and as the logging callback handed to CloneDirectory and MakeBootable.
        /// </summary>
        void LogMessage(string msg)
        {
            if (_logStream != null)
            {
                // Locking on the writer serialises lines arriving from callbacks, and flushing
                // each line keeps the file current if the run dies part way.
                lock (_logStream)
                {
                    _logStream.WriteLine(msg);
                    _logStream.Flush();
                }
            }

            if (LogUpdatedEvent != null)
            {
                LogUpdatedEvent(this, new QCLogUpdateEventArgs(msg));
            }
        }

        /// <summary>
        /// Current-path callback for the copier; an empty string is sent after the copy or a
        /// failure to clear the display.
        /// </summary>
        void DCPathChanged(string path)
        {
            if (PathUpdatedEvent != null)
            {
                PathUpdatedEvent(this, new QCPathUpdatedEventArgs(path));
            }
        }

        void DCBytesScanned(ulong numBytes)
        {
            // Added before the event so handlers read the new total.
            BytesScanned += numBytes;
            if (BytesScannedEvent != null)
            {
                BytesScannedEvent(this, new EventArgs());
            }
        }

        void DCBytesCopied(ulong numBytes)
        {
            // Same order as for scanned bytes: total first, then the event.
            BytesCopied += numBytes;
            if (BytesCopiedEvent != null)
            {
                BytesCopiedEvent(this, new EventArgs());
            }
        }

        /// <summary>
        /// Callers clear IsRunning before calling this, so a handler sees the run as finished.
        /// </summary>
        void CloneCompleted(bool withErrors, bool didAbort)
        {
            if (CloneCompletedEvent != null)
            {
                CloneCompletedEvent(this, new QCCompletedEventArgs(withErrors, didAbort));
            }
        }

        /// <summary>
        /// Body of the clone thread. Each fatal step logs, clears IsRunning and raises
        /// CloneCompleted(true, false); an abort in a loop raises (false, true). Returns inside the
        /// using block close the log but skip the background I/O reset and the final copy of the
        /// log to the target.
        /// </summary>
        void DoQuickClone()
        {
            DateTime start = DateTime.Now;

            // Open the log stream
            try
            {
                // Opened first so every later step can log to it; if it fails, the messages below
                // reach only LogUpdatedEvent.
                _logStream = new StreamWriter(WELLEVIK.FileSystem.OpenWrite(_src + LogFileName));
            }
            catch (Exception ex)
            {
                _logStream = null;
                LogMessage("Failed to open logfile: " + _src + LogFileName);
                LogMessage(Utilities.ExcToStr(ex));
                IsRunning = false;
                CloneCompleted(true, false);
                return;
            }

            // Set only after the log opened, so SendLastLog will look for this run's file.
            LastSource = _src;

            // Disposing the writer closes the file on every return inside the block and before the
            // log is copied at the end.
            using (StreamWriter logStream = _logStream)
            {
            // Get information about the volumes
            WELLEVIK.FileSystem.VolumeInfo srcInfo;
            WELLEVIK.FileSystem.VolumeInfo tgtInfo;
            try
            {
                // Both volumes must answer; their labels, sizes and sector sizes feed the header,
                // the configs and the space check.
                srcInfo = WELLEVIK.FileSystem.GetVolumeInfo(_src);
                tgtInfo = WELLEVIK.FileSystem.GetVolumeInfo(_tgt);
            }
            catch (Exception exc)
            {
                LogMessage("Failed to get volume information.");
                LogMessage(Utilities.ExcToStr(exc));
                IsRunning = false;
                CloneCompleted(true, false);
                return;
            }

            // Get indexes for logging...no exceptions allowed
            int srcDiskNum = -1;
            int tgtDiskNum = -1;
            int srcPartitionNum = -1;
            int tgtPartitionNum = -1;
            try { srcDiskNum = Utilities.GetDiskId(_src); } catch (Exception) { }
            try { tgtDiskNum = Utilities.GetDiskId(_tgt); } catch (Exception) { }
            try { srcPartitionNum = Utilities.GetPartitionNumber(_src); } catch (Exception) { }
            try { tgtPartitionNum = Utilities.GetPartitionNumber(_tgt); } catch (Exception) { }

            // Write log header
            LogMessage("Quick Clone started on: " + start.ToShortDateString() + " at " + start.ToShortTimeString());
            LogMessage("SCC Version: " + Application.ProductVersion);
            LogMessage("Source: " + _src + " = disk" + srcDiskNum + "s" + srcPartitionNum);
            LogMessage("Target: " + _tgt + " = disk" + tgtDiskNum + "s" + tgtPartitionNum);
            LogMessage("Update Attributes: " + (_copyAttributes ? "YES" : "NO"));
            LogMessage("Update Security: " + (_copySecurity ? "YES" : "NO"));
            LogMessage("Synchronize: " + (_synchronize ? "YES" : "NO"));
            LogMessage("Make Bootable: " + (_makeBootable ? "YES" : "NO"));
            LogMessage("Use Archive Bit: " + (_useArchiveBit ? "YES" : "NO"));

            LogMessage("");
            LogMessage("Source Label: " + srcInfo.Label);
            LogMessage("Target Label: " + tgtInfo.Label);
            LogMessage("Source File System: " + srcInfo.FileSystem);
            LogMessage("Target File System: " + tgtInfo.FileSystem);
            LogMessage("Source Sector Size: " + srcInfo.BytesPerSector);
            LogMessage("Target Sector Size: " + tgtInfo.BytesPerSector);
            LogMessage("Source Free Bytes: " + srcInfo.FreeBytes);
            LogMessage("Target Free Bytes: " + tgtInfo.FreeBytes);
            LogMessage("Source Total Bytes: " + srcInfo.TotalBytes);
            LogMessage("Target Total Bytes: " + tgtInfo.TotalBytes);
            // Derived by integer division, e.g. 500,107,862,016 total bytes at 512 bytes per
            // sector gives 976,773,168 sectors; a partial sector is dropped.
            LogMessage("Source Total Sectors (Computed): " + (srcInfo.TotalBytes / srcInfo.BytesPerSector));
            LogMessage("Target Total Sectors (Computed): " + (tgtInfo.TotalBytes / tgtInfo.BytesPerSector));
            LogMessage("Windows Version: " + Environment.OSVersion.VersionString);
            // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so this logs 32 or 64
            // for the process, not the OS.
            LogMessage("Detected Bitness: " + (IntPtr.Size * 8));

            // Get the proper security privileges
            LogMessage("");
            LogMessage("Requesting security privileges...");
            // Each privilege is tried on its own so every failure is logged before the run stops.
            bool badPrivs = false;
            try
            {
                Utilities.SetPrivilege("SeBackupPrivilege", true);
            }
            catch (Exception ax)
            {
                LogMessage("SeBackup: Failed (" + ax.GetType() + ")");
                badPrivs = true;
            }
            try
            {
                Utilities.SetPrivilege("SeRestorePrivilege", true);
            }
            catch (Exception ax)
            {
                LogMessage("SeRestore: Failed (" + ax.GetType() + ")");
                LogMessage("Exception: " + ax.GetType());
                badPrivs = true;
            }
            try
            {
                Utilities.SetPrivilege("SeSecurityPrivilege", true);
            }
            catch (Exception ax)
            {
                LogMessage("SeSecurity: Failed (" + ax.GetType() + ")");
                LogMessage("Exception: " + ax.GetType());
                badPrivs = true;
            }
            try
            {
                Utilities.SetPrivilege("SeTakeOwnershipPrivilege", true);
            }
            catch (Exception ax)
            {
                LogMessage("SeTakeOwnership: Failed (" + ax.GetType() + ")");
                LogMessage("Exception: " + ax.GetType());
                badPrivs = true;
            }
            try
            {
                Utilities.SetPrivilege("SeManageVolumePrivilege", true);
            }
            catch (Exception ax)
            {
                LogMessage("SeManageVolume: Failed (" + ax.GetType() + ")");
                LogMessage("Exception: " + ax.GetType());
                badPrivs = true;
            }
            // Any single missing privilege is fatal.
            if (badPrivs)
            {
                LogMessage("Could not acquire necessary security privileges.");
                IsRunning = false;
                CloneCompleted(true, false);
                return;
            }
            LogMessage("Privileges are good to go.");

            // Check to see if 'make bootable' is okay
            if (_makeBootable)
            {
                try
                {
                    LogMessage("Running make bootable pre-checks...");
                    string srcDevPath = @"\\.\PhysicalDrive" + Utilities.GetDiskId(_src);
                    string tgtDevPath = @"\\.\PhysicalDrive" + Utilities.GetDiskId(_tgt);

                    // The device paths are built from the disk ids, so equal paths mean both
                    // volumes report the same disk.
                    if (srcDevPath == tgtDevPath)
                    {
                        LogMessage("Cannot make the target bootable because the source and target volumes are on the same hard drive. You may continue by using a different target drive, or deselecting the make bootable option. Clone aborted.");
                        MessageBox.Show("Cannot make the target bootable because the source and target volumes are on the same hard drive. You may continue by using a different target drive, or deselecting the make bootable option. Clone aborted.");
                        IsRunning = false;
                        CloneCompleted(true, false);
                        return;
                    }
                    // After a failed MBR check the raw sector is dumped to the log; a failure to
                    // dump is only logged.
                    if (!Utilities.MbrIsValid(srcDevPath))
                    {
                        // Hex dump the sector
                        try
                        {
                            LogMessage("Hex-Dump of Source MBR:" + Environment.NewLine + Utilities.HexDump(Utilities.GetMBRBytes(_src)));
                        }
                        catch (Exception hex_ex)
                        {
                            LogMessage("Failed to write Hex-Dump of Source MBR because: " + hex_ex);
                        }
                        LogMessage("Cannot make the target bootable because the source does not have a standard MBR. You may continue by deselecting the make bootable option. Clone aborted.");
                        MessageBox.Show("Cannot make the target bootable because the source does not have a standard MBR. You may continue by deselecting the make bootable option. Clone aborted.");
                        IsRunning = false;
                        CloneCompleted(true, false);
                        return;
                    }
                    if (!Utilities.MbrIsValid(tgtDevPath))
                    {
                        // Hex dump the sector
                        try
                        {
                            LogMessage("Hex-Dump of Target MBR:" + Environment.NewLine + Utilities.HexDump(Utilities.GetMBRBytes(_tgt)));
                        }
                        catch (Exception hex_ex)
                        {
                            LogMessage("Failed to write hex-dump of target MBR because: " + hex_ex);
                        }
                        LogMessage("Cannot make the target bootable because it does not have a standard MBR. You may continue by deselecting the make bootable option or choosing another target disk. Clone aborted.");
                        MessageBox.Show("Cannot make the target bootable because it does not have a standard MBR. You may continue by deselecting the make bootable option or choosing another target disk. Clone aborted.");
                        IsRunning = false;
                        CloneCompleted(true, false);
                        return;
                    }
                    // Passes when the target is itself the active partition or the lookup returns
                    // -1; only another active partition number blocks.
                    int tgtActivePartition = Utilities.GetActivePartition(tgtDevPath);
                    int tgtPartition = Utilities.GetPartitionNumber(_tgt);
                    if (tgtActivePartition != tgtPartition && tgtActivePartition != -1)
                    {
                        LogMessage("Cannot make the target bootable because there is a different active partition on the target disk. Clone aborted.");
                        MessageBox.Show("Cannot make the target bootable because there is a different active partition on the target disk. Clone aborted.");
                        IsRunning = false;
                        CloneCompleted(true, false);
                        return;
                    }
                    // On major version 5 or lower the partition numbers must match; these are the
                    // header values, so if both lookups failed, -1 on each side counts as a match.
                    if (Environment.OSVersion.Version.Major <= 5) // XP or before 
                    {
                        if (srcPartitionNum != tgtPartitionNum)
                        {
                            LogMessage("Cannot make the target bootable because the source and target partition numbers do not match, and the system is Windows XP. Clone aborted.");
                            MessageBox.Show("Cannot make the target bootable because the source and target partition numbers do not match, and the system is Windows XP. Clone aborted.");
                            IsRunning = false;
                            CloneCompleted(true, false);
                            return;
                        }
                    }

                    // Friendly warning for different Windows OS
                    try
                    {
                        // Each header byte becomes one char so the text can be searched: NTLDR is
                        // required on major version 5 or below, BOOTMGR on 6 and above.
                        byte[] header = Utilities.GetNTFSHeaderBytes(_tgt);
                        string strHeader = "";
                        for (int i = 0; i < header.Length; i++)
                        {
                            strHeader += (char)header[i];
                        }
                        if ((Environment.OSVersion.Version.Major <= 5 && !strHeader.Contains("NTLDR")) ||
                            (Environment.OSVersion.Version.Major >= 6 && !strHeader.Contains("BOOTMGR")))
                        {
                            LogMessage("Cannot make the target bootable because it was not formatted by a matching Windows OS. Please reformat the target using the source system. Clone aborted.");
                            MessageBox.Show("Cannot make the target bootable because it was not formatted by a matching Windows OS. Please reformat the target using the source system. Clone aborted.");
                            IsRunning = false;
                            CloneCompleted(true, false);
                            return;
                        }
                    }
                    catch (Exception boot_ex)
                    {
                        // Only this header check is non-fatal; any other exception in the
                        // pre-checks falls to the outer catch and ends the run.
                        LogMessage("Could not check sanity of the NTFS volume header because: " + Utilities.ExcToStr(boot_ex) + Environment.NewLine + "Continuing with backup anyway.");
                    }
                }
                catch (Exception ex)
                {
                    LogMessage("We hit a snag!");
                    LogMessage(Utilities.ExcToStr(ex));
                    IsRunning = false;
                    CloneCompleted(true, false);
                    return;
                }
            }

            // Do background I/O mode, if specified
            if (_backgroundIoMode)
            {
                try
                {
                    // Called from the clone thread and reversed near the end of a completed run;
                    // failure is logged and the clone goes on.
                    Utilities.SetThreadBackgroundIoMode(true);
                }
                catch (Exception ex)
                {
                    LogMessage("Failed to turn on background I/O mode.");
                    LogMessage(Utilities.ExcToStr(ex));
                    LogMessage("");
                }
            }

            // Attempt to write the source and target config files
            LogMessage("Writing source and target configuration files...");
            // The configs are cross-linked: the target records the source's BackupID and label,
            // the source lists the target's BackupID, and both record the caller's skipped paths.
            SccSourceConfig srcConfig = new SccSourceConfig(_src);
            SccTargetConfig tgtConfig = new SccTargetConfig(_tgt);
            tgtConfig.SourceID = srcConfig.BackupID;
            tgtConfig.SourceLabel = srcInfo.Label;
            srcConfig.AddTarget(tgtConfig.BackupID, tgtInfo.Label);
            srcConfig.SetSkippedPaths(_skippedPaths);
            tgtConfig.SetSkippedPaths(_skippedPaths);
            tgtConfig.BackupOS = Environment.OSVersion.VersionString;
            tgtConfig.SourceDiskSignature = Utilities.GetDiskSignature(_src);
            tgtConfig.SourceVolumeSerialNumber = Utilities.GetVolumeSerialNumber(_src);
            try
            {
                // Saved before the snapshot, so a failed save ends the run before any file is
                // copied.
                srcConfig.Save();
                tgtConfig.Save();
            }
            catch (Exception ex)
            {
                LogMessage("Failed to save source and/or target config file.");
                LogMessage(Utilities.ExcToStr(ex));
                IsRunning = false;
                CloneCompleted(true, false);
                return;
            }

            // Make our shadow copy
            _ignorePaths = new List<string>(_skippedPaths); // Have to do this to make sure the GUI doesn't look bad
            _ignorePaths.Add("\\pagefile.sys");
            _ignorePaths.Add("\\hiberfil.sys");
            _ignorePaths.Add("\\$Recycle.Bin");
            LogMessage("Creating Volume Shadow Copy (may take time)...");
            // Disposed in the finally below on every exit from the snapshot phase, including the
            // early returns.
            ShadowCopyDotNet.ShadowCopy sc = new ShadowCopyDotNet.ShadowCopy(_src);
            try
            {


                // Start the shadow copy service
                try
                {
                    // Service start and snapshot creation are separate steps; a failure in either
                    // ends the run before the target is cleaned or copied.
                    sc.StartService();
                }
                catch (Exception ex)
                {
                    LogMessage("Failed to start VSS Service.");
                    LogMessage(Utilities.ExcToStr(ex));
                    IsRunning = false;
                    CloneCompleted(true, false);
                    return;
                }

                // Try to create the shadow copy
                try
                {
                    sc.Create();
                }
                catch (Exception ex)
                {
                    LogMessage("Failed to create shadow copy.");
                    LogMessage(Utilities.ExcToStr(ex));
                    IsRunning = false;
                    CloneCompleted(true, false);
                    return;
                }

                // See if there's enough space on the target
                LogMessage("");
                LogMessage("Making sure that there is enough room on the target (may take time)...");
                try
                {               
                    ulong deltaIgnoredBytes = 0;
                    // Sizes are measured on the snapshot, not the live volume. A path whose size
                    // cannot be read adds nothing.
                    foreach (string igPath in _ignorePaths)
                    {
                        if (_shouldAbort)
                        {
                            LogMessage("Clone Aborted.");
                            IsRunning = false;
                            CloneCompleted(false, true);
                            return;
                        }

                        // Ignore paths start with a backslash and are appended to the root with
                        // its trailing backslash trimmed, so root "R\" and "\pagefile.sys" give
                        // "R\pagefile.sys".
                        string curPath = sc.ShadowRoot.TrimEnd('\\') + igPath;
                        try
                        {
                            if (WELLEVIK.FileSystem.FileExists(curPath) || WELLEVIK.FileSystem.DirectoryExists(curPath))
                            {
                                deltaIgnoredBytes += Utilities.GetPathSize(curPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMessage("Could not get path size of: " + curPath);
                            LogMessage(Utilities.ExcToStr(ex));
                        }
                    }
                    // Used source bytes minus ignored bytes, compared with the target's total
                    // size, not its free space. Example: 120 GB used and 8 GB ignored needs 112
                    // GB. Unsigned subtraction: if ignored bytes exceeded used bytes, the result
                    // would wrap to a huge value and the check would fail.
                    ulong roomRequired = srcInfo.TotalBytes - srcInfo.FreeBytes - deltaIgnoredBytes;
                    ulong roomAvailable = tgtInfo.TotalBytes;
                    SpaceRequired = roomRequired;
                    SpaceAvailable = roomAvailable;
                    // Raised before the check, so handlers see the figures even when the run then
                    // stops for lack of room.
                    if (SpaceRequirementsComputedEvent != null)
                    {
                        SpaceRequirementsComputedEvent(this, new EventArgs());
                    }
                    LogMessage("Space Required: " + (Utilities.BytesToGigabytes(roomRequired)).ToString("0,0.00") + " GB");
                    LogMessage("Space Available: " + (Utilities.BytesToGigabytes(roomAvailable)).ToString("0,0.00") + " GB");
                    // Keeps a 10% margin: 112 GB × 1.1 = 123.2 GB, so a 120 GB target fails and a
                    // 128 GB one passes.
                    if (roomRequired * 1.1 > roomAvailable)
                    {
                        LogMessage(Environment.NewLine + "Target does not have enough space available to complete the backup (10% reserved).");
                        IsRunning = false;
                        CloneCompleted(true, false);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    LogMessage("Failed to compute space required because: " + ex);
                    IsRunning = false;
                    CloneCompleted(true, false);
                    return;
                }
                LogMessage("");

                // Get rid of ignored files and directories on the target to ensure our numbers are consistent
                LogMessage("Deleting residual ignored files and directories from the target...");
                // Each deletion failure is logged and skipped, and an abort is checked before
                // every path.
                foreach (string igPath in _ignorePaths)
                {
                    if (_shouldAbort)
                    {
                        LogMessage("Clone Aborted.");
                        IsRunning = false;
                        CloneCompleted(false, true);
                        return;
                    }

                    // Same root-and-path joining as on the snapshot, here on the target volume.
                    string curPath = _tgt.TrimEnd('\\') + igPath;
                    try
                    {
                        if (WELLEVIK.FileSystem.FileExists(curPath) || WELLEVIK.FileSystem.DirectoryExists(curPath))
                        {
                            WELLEVIK.FileSystem.SafeDeletePath(curPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage("Failed to delete: " + curPath);
                        LogMessage(Utilities.ExcToStr(ex));
                    }
                }
                LogMessage("");

                // Just add our config files to the ignore list (since the target one is set to read-only)
                _ignorePaths.Add("\\" + SccSourceConfig.FileName);
                _ignorePaths.Add("\\" + SccTargetConfig.FileName);
                _ignorePaths.Add("\\System Volume Information"); // Can't always touch this

                // Clone the files
                try
                {
                    // If Abort arrives after the loops, copying is skipped and the run goes on to
                    // its end, reporting an abort.
                    if (!_shouldAbort)
                    {
                        // Besides _ignorePaths, the target config name is also passed in this
                        // separate list as the last argument.
                        List<string> deleteIgnorePaths = new List<string>();
                        deleteIgnorePaths.Add("\\" + SccTargetConfig.FileName);
                        LogMessage("Cloning Files...");
                        // Copies from the snapshot root to the target, with _src also given. The
                        // logging, path and byte callbacks are this class's methods, so progress
                        // events fire from within the copy.
                        Utilities.CloneDirectory(
                            ref _shouldAbort,
                            sc.ShadowRoot,
                            _tgt,
                            _src,
                            2048 * 1024,
                            _synchronize,
                            _copySecurity,
                            _copyAttributes,
                            _useArchiveBit,
                            _copyTimestamps,
                            new Utilities.CurrentPathUpdateFunc(DCPathChanged),
                            new Utilities.LogUpdateFunc(LogMessage),
                            new Utilities.BytesScannedFunc(DCBytesScanned),
                            new Utilities.BytesCopiedFunc(DCBytesCopied),
                            _ignorePaths,
                            deleteIgnorePaths);
                    }
                }
                catch (Exception ex)
                {
                    LogMessage("Unrecoverable exception during clone.");
                    LogMessage("Exception: " + ex);
                    // Clears the path display before reporting the failure.
                    DCPathChanged("");
                    IsRunning = false;
                    CloneCompleted(true, false);
                    return;
                }
            }
            finally
            {
                sc?.Dispose();
            }

            // Make bootable, if checked...failure is survivable
            if (_makeBootable && !_shouldAbort)
            {
                LogMessage("Making target bootable...");
                try
                {
                    // The return value replaces _tgt; if MakeBootable throws, _tgt keeps its old
                    // value.
                    _tgt = Utilities.MakeBootable(
                        _src,
                        _tgt,
                        new Utilities.LogUpdateFunc(LogMessage),
                        new Utilities.CurrentPathUpdateFunc(DCPathChanged),
                        new Utilities.BytesCopiedFunc(DCBytesCopied),
                        new Utilities.BytesScannedFunc(DCBytesScanned));
                }
                catch (Exception ex)
                {
                    LogMessage("MakeBootable failed.");
                    LogMessage(Utilities.ExcToStr(ex));
                }

                // Hex dump the sector just in case something bombed
                try
                {
                    // These dumps write to the writer directly, so they reach the file but not
                    // LogUpdatedEvent, and they are flushed when the writer is disposed.
                    _logStream.WriteLine("Hex-Dump of Source MBR:");
                    _logStream.WriteLine(Utilities.HexDump(Utilities.GetMBRBytes(_src)));
                }
                catch (Exception hex_ex)
                {
                    _logStream.WriteLine("Failed to write hex-dump of source MBR because: " + hex_ex);
                }
                try
                {
                    if (_tgt != null)
                    {
                        _logStream.WriteLine("Hex-Dump of Target MBR:");
                        _logStream.WriteLine(Utilities.HexDump(Utilities.GetMBRBytes(_tgt)));
                    }
                    else
                    {
                        _logStream.WriteLine("Could not hex-dump target MBR because it did not remount.");
                    }
                }
                catch (Exception hex_ex)
                {
                    _logStream.WriteLine("Failed to write hex-dump of target MBR because: " + hex_ex);
                }
                try
                {
                    _logStream.WriteLine("Hex-Dump of Source NTFS Header:");
                    _logStream.WriteLine(Utilities.HexDump(Utilities.GetNTFSHeaderBytes(_src)));
                }
                catch (Exception hex_ex)
                {
                    _logStream.WriteLine("Failed to write hex-dump of source NTFS header because: " + hex_ex);
                }
                try
                {
                    if (_tgt != null)
                    {
                        _logStream.WriteLine("Hex-Dump of Target NTFS Header:");
                        _logStream.WriteLine(Utilities.HexDump(Utilities.GetNTFSHeaderBytes(_tgt)));
                    }
                }
                catch (Exception hex_ex)
                {
                    _logStream.WriteLine("Failed to write hex-dump of target NTFS header because: " + hex_ex);
                }
            }

            // So we don't have the path still "discovering"
            DCPathChanged("");

            // Write out finished information
            DateTime end = DateTime.Now;
            // Measured from the start of DoQuickClone, including the checks and the snapshot.
            TimeSpan runtime = end - start;

            // Now that the clone is over, turn off background I/O mode
            if (_backgroundIoMode)
            {
                try
                {
                    Utilities.SetThreadBackgroundIoMode(false);
                }
                catch (Exception ex)
                {
                    LogMessage("Failed to unset background I/O mode.");
                    LogMessage(Utilities.ExcToStr(ex));
                }
            }

            // Update the config files with the time.
            LogMessage("");
            // An aborted clone is not a backup, so its time is not recorded.
            if (_tgt != null && !_shouldAbort)
            {
                try
                {
                    // Reloaded from the current _tgt, which MakeBootable may have replaced; the
                    // source config object is reused, and both get the same end time.
                    tgtConfig = new SccTargetConfig(_tgt);
                    srcConfig.LastBackup = tgtConfig.LastBackup = end;
                    srcConfig.Save();
                    tgtConfig.Save();
                }
                catch (Exception ex)
                {
                    LogMessage("Failed to write last backup times to config files.");
                    LogMessage(Utilities.ExcToStr(ex));
                }
            }
            else if (_tgt == null)
            {
                LogMessage("Could not update last backup times because the target did not remount.");
            }

            // Finished
            if (_shouldAbort)
            {
                // Only the components of the TimeSpan are logged, so a 25-hour run shows 1 hour.
                LogMessage("Clone aborted on " + end.ToShortDateString() + " at " + end.ToShortTimeString() + ".");
                LogMessage("Duration: " + runtime.Hours + " hours, " + runtime.Minutes + " minutes, " + runtime.Seconds + " seconds.");
            }
            else
            {
                LogMessage("Cloning finished on " + end.ToShortDateString() + " at " + end.ToShortTimeString() + ".");
                LogMessage("Duration: " + runtime.Hours + " hours, " + runtime.Minutes + " minutes, " + runtime.Seconds + " seconds.");
                LogMessage("Always check the log for errors.");
                // The remount note reads _tgt after MakeBootable, where null means it did not
                // remount.
                if (_makeBootable)
                {
                    LogMessage("");
                    if (_tgt == null)
                    {
                        LogMessage("The target did not re-mount and may not be bootable.");
                    }
                    else
                    {
                        LogMessage("The target re-mounted and should be bootable.");
                    }
                    LogMessage(Environment.NewLine + "DO NOT TRY TO BOOT YOUR CLONE WITH YOUR SOURCE DRIVE STILL CONNECTED.");
                }
            }

            }
            // Copy the log

            try
            {
                // Runs after the using block, so the log is closed and complete; it overwrites any
                // earlier log on the target, and failures are ignored.
                System.IO.File.Copy(_src + LogFileName, _tgt + LogFileName, true);
            }
            catch (Exception) { }

            // Raised once the log is closed and copied, so handlers may send it or start again;
            // IsRunning is cleared first, so Start does not return at once.
            IsRunning = false;
            // No error flag is set on this path, even when errors were logged along the way; the
            // abort flag passes through.
            CloneCompleted(false, _shouldAbort);

        }
    }
}
