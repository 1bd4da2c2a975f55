/*
 * Keeps what a clone records about a target volume in a text file at that volume's root: the
 * constructor loads it when present and otherwise starts from defaults with a new BackupID, and
 * Save writes it back. The file is a version header, seven "Label: value" lines in a fixed order,
 * then one skipped path per line to the end, so Save and the constructor must keep the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ShadowCopyCloner
{
    internal class SccTargetConfig
    {
        #region FILEINFO

        /// <summary>
        /// Appended to the drive string as it stands, so the drive must end in a separator: "E:\"
        /// gives "E:\SccTargetConfig.txt".
        /// </summary>
        public static string FileName = "SccTargetConfig.txt";

        // create a new config
        public SccTargetConfig(string drive)
        {
            DriveInfo d = new DriveInfo(drive);
            // An unready drive throws before any file is read, so no config object exists for it.
            if (!d.IsReady)
            {
                throw new Exception("Drive is not a valid volume or is not ready.");
            }

            driveLetter = drive;
            skippedPaths = new List<string>();

            // load the config if available
            string configPath = drive + SccTargetConfig.FileName;
            if (File.Exists(configPath))
            {
                using (StreamReader sr = File.OpenText(configPath))
                {
                    if (!sr.ReadLine().Equals("SCC TARGET CONFIGURATION FILE VERSION 1"))
                    {
                        throw new Exception("Target config file is wrong version, or not a config file.");
                    }

                    // Each value must sit on the very next line under its label; a line out of
                    // place throws, as does a value that the Guid or Convert parsers reject.
                    BackupID = new Guid(ReadValue(sr, "BackupID: "));
                    SourceID = new Guid(ReadValue(sr, "SourceID: "));
                    SourceLabel = ReadValue(sr, "SourceLabel: ");
                    // Parsed with the current culture, the same one DateTime.ToString used when
                    // Save wrote it.
                    LastBackup = Convert.ToDateTime(ReadValue(sr, "LastBackup: "));
                    BackupOS = ReadValue(sr, "BackupOS: ");
                    SourceDiskSignature = Convert.ToUInt32(ReadValue(sr, "SourceDiskSignature: "));
                    SourceVolumeSerialNumber = Convert.ToUInt64(ReadValue(sr, "SourceVolumeSerialNumber: "));

                    // SkippedPaths
                    while (!sr.EndOfStream)
                    {
                        // Every line after the seven values is taken as a skipped path, blank
                        // lines included.
                        skippedPaths.Add(sr.ReadLine());
                    }
                }
            }
            else
            {
                // A new config leaves SourceDiskSignature and SourceVolumeSerialNumber at 0.
                BackupID = Guid.NewGuid();
                SourceID = Guid.Empty;
                SourceLabel = string.Empty;
                LastBackup = DateTime.MinValue;
                BackupOS = string.Empty;
            }
        }

        // reads the next line, which must start with the given label
        private static string ReadValue(StreamReader sr, string label)
        {
            string line = sr.ReadLine();
            // ReadLine gives null at the end of the file, which is reported the same way as a
            // wrong label. For "BackupID: " the message is "Target config file BackupID is not in
            // the right place."
            if (line == null || !line.StartsWith(label))
            {
                throw new Exception("Target config file " + label.TrimEnd(':', ' ') + " is not in the right place.");
            }
            return line.Substring(label.Length);
        }

        /// <summary>
        /// Saves the config. The file is left hidden and read-only.
        /// </summary>
        public void Save()
        {
            string configPath = driveLetter + SccTargetConfig.FileName;
            if (File.Exists(configPath))
            {
                // File.Create truncates the existing file but fails on one that is read-only or
                // hidden, so both attributes are cleared first.
                File.SetAttributes(configPath, File.GetAttributes(configPath) & ~(FileAttributes.Hidden | FileAttributes.ReadOnly));
            }

            using (StreamWriter s = new StreamWriter(File.Create(configPath)))
            {
                s.WriteLine("SCC TARGET CONFIGURATION FILE VERSION 1");
                s.WriteLine("BackupID: " + BackupID);
                s.WriteLine("SourceID: " + SourceID);
                s.WriteLine("SourceLabel: " + SourceLabel);
                s.WriteLine("LastBackup: " + LastBackup);
                s.WriteLine("BackupOS: " + BackupOS);
                s.WriteLine("SourceDiskSignature: " + SourceDiskSignature);
                s.WriteLine("SourceVolumeSerialNumber: " + SourceVolumeSerialNumber);
                foreach (string p in skippedPaths)
                {
                    s.WriteLine(p);
                }
            }
            // Set only after the writer is disposed and the file closed.
            File.SetAttributes(configPath, File.GetAttributes(configPath) | FileAttributes.Hidden | FileAttributes.ReadOnly);
        }
        #endregion

        #region PROPERTIES

        public Guid BackupID { get; set; }
        public Guid SourceID { get; set; }
        public string SourceLabel { get; set; }
        public DateTime LastBackup { get; set; }
        public string BackupOS { get; set; }
        public uint SourceDiskSignature { get; set; }
        public ulong SourceVolumeSerialNumber { get; set; }
        #endregion

        #region SKIPPED PATHS

        public void SetSkippedPaths(List<string> paths)
        {
            // The caller's list is kept, not copied, so changes it makes later still reach the
            // next Save.
            skippedPaths = paths;
        }

        private string driveLetter;
        private List<string> skippedPaths;
        #endregion
    }
}
