/*
 * Holds the settings kept in a hidden text file at the root of a source drive: a backup ID, the
 * last backup time, the paired targets by ID and label, and a list of skipped paths. The
 * constructor loads the file when it exists and otherwise starts with fresh values. The other
 * members change this state in memory, and Save rewrites the whole file. Loading and saving use
 * one fixed line layout: a version header, three labelled lines, one "guid:label" line per target,
 * and then one skipped path per line until the end.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ShadowCopyCloner
{
    internal class SccSourceConfig
    {
        #region FILEINFO

        /// <summary>
        /// Static and public so other code, such as the file browser, can match this name. The file
        /// path is the drive string followed by this name, so the drive string must end with a
        /// separator, as in "D:\".
        /// </summary>
        public static string FileName = "SccSourceConfig.txt";

        // create a new config
        public SccSourceConfig(string drive)
        {
            // A drive that is not ready throws before anything is read.
            DriveInfo d = new DriveInfo(drive);
            if (!d.IsReady)
            {
                throw new Exception("Drive is not a valid volume or is not ready.");
            }

            driveLetter = drive;

            // load the config if available
            string configPath = drive + SccSourceConfig.FileName;
            if (File.Exists(configPath))
            {
                // load the file
                FileInfo configFI = new FileInfo(configPath);
                // Hidden is cleared while the file is read and set again once reading is done.
                configFI.Attributes = configFI.Attributes & ~FileAttributes.Hidden;
                using (StreamReader sr = File.OpenText(configPath))
                {
                    string line = sr.ReadLine();
                    // Each line is checked against its expected label. The first line out of place
                    // throws, and the half-filled object is never returned.
                    if (!line.Equals("SCC SOURCE CONFIGURATION FILE VERSION 1"))
                    {
                        throw new Exception("Source config file is wrong version, or not a config file.");
                    }

                    // BackupID
                    line = sr.ReadLine();
                    if (!line.StartsWith("BackupID: "))
                    {
                        throw new Exception("Source config file BackupID is not in the right place.");
                    }
                    line = line.Replace("BackupID: ", "");
                    BackupID = new Guid(line);

                    // LastBackup
                    line = sr.ReadLine();
                    if (!line.StartsWith("LastBackup: "))
                    {
                        throw new Exception("Source config file LastBackup is not in the right place.");
                    }
                    line = line.Replace("LastBackup: ", "");
                    // Parsed with the current culture, which matches the default DateTime
                    // formatting that Save writes.
                    LastBackup = Convert.ToDateTime(line);

                    // NumTargets
                    int numTargets = 0;
                    line = sr.ReadLine();
                    if (!line.StartsWith("NumTargets: "))
                    {
                        throw new Exception("Source config file NumTargets is not in the right place.");
                    }
                    line = line.Replace("NumTargets: ", "");
                    // This count decides how many of the following lines are read as targets;
                    // every line after them is read as a skipped path.
                    numTargets = Convert.ToInt32(line);

                    // Targets
                    targets = new Dictionary<Guid, string>();

                    for (int i = 0; i < numTargets; i++)
                    {
                        line = sr.ReadLine();
                        // Splits at the first colon, so a label may itself contain colons:
                        // "guid:Disk:2" gives the label "Disk:2". A repeated GUID makes Add throw.
                        int idx = line.IndexOf(":");
                        string key = line.Substring(0, idx);
                        string val = line.Substring(idx + 1);
                        targets.Add(new Guid(key), val);
                    }

                    // SkippedPaths
                    skippedPaths = new List<string>();
                    // Every remaining line, blank lines included, becomes a skipped path.
                    while (!sr.EndOfStream)
                    {
                        line = sr.ReadLine();
                        skippedPaths.Add(line);
                    }
                }
                configFI.Attributes = configFI.Attributes | FileAttributes.Hidden;
            }
            else
            {
                // A new source gets a fresh ID and DateTime.MinValue as its last backup. Nothing
                // is written to disk until Save.
                BackupID = Guid.NewGuid();
                LastBackup = DateTime.MinValue;
                driveLetter = drive;
                targets = new Dictionary<Guid, string>();
                skippedPaths = new List<string>();
            }
        }

        /// <summary>
        /// Returns true if the drive is detected to be a source.
        /// </summary>
        /// <param name="drive"></param>
        /// <returns></returns>
        public static bool IsSource(string drive)
        {
            // Checks only that the file exists; its contents are not read.
            return File.Exists(drive + SccSourceConfig.FileName);
        }

        /// <summary>
        /// Saves the config.
        /// </summary>
        public void Save()
        {
            FileInfo configFileInfo = new FileInfo(driveLetter + SccSourceConfig.FileName);
            if (configFileInfo.Exists)
            {
                // File.Create fails on an existing hidden or read-only file, so both attributes
                // are cleared first.
                configFileInfo.Attributes = configFileInfo.Attributes & ~(FileAttributes.Hidden | FileAttributes.ReadOnly);
            }

            // File.Create truncates the file, so it holds only what is written here. The count
            // line comes from the dictionary, so it always matches the target lines that follow.
            using (StreamWriter s = new StreamWriter(File.Create(driveLetter + SccSourceConfig.FileName)))
            {
                s.WriteLine("SCC SOURCE CONFIGURATION FILE VERSION 1");
                s.WriteLine("BackupID: " + BackupID);
                s.WriteLine("LastBackup: " + LastBackup);
                s.WriteLine("NumTargets: " + NumTargets);
                foreach (KeyValuePair<Guid, string> pair in targets)
                {
                    s.WriteLine(pair.Key.ToString() + ":" + pair.Value);
                }
                foreach (string p in skippedPaths)
                {
                    s.WriteLine(p);
                }
            }
            // Read again: a file made just now was not there when Exists was first read.
            configFileInfo.Refresh();
            if (configFileInfo.Exists)
            {
                configFileInfo.Attributes = configFileInfo.Attributes | FileAttributes.Hidden;
            }
        }
        #endregion

        #region PROPERTIES

        public Guid BackupID
        {
            get;
            set;
        }

        public DateTime LastBackup
        {
            get;
            set;
        }

        /// <summary>
        /// Both counts come from the collections; no count is stored separately.
        /// </summary>
        public int NumTargets
        {
            get
            {
                return targets.Count;
            }
        }

        public int NumSkippedPaths
        {
            get
            {
                return skippedPaths.Count;
            }
        }
        #endregion

        #region TARGETS

        public bool IsPairedWith(Guid targetID)
        {
            return targets.ContainsKey(targetID);
        }

        /// <summary>
        /// Returns the live dictionary, so changes the caller makes to it are what Save writes.
        /// </summary>
        public Dictionary<Guid, string> GetTargets()
        {
            return targets;
        }

        /// <summary>
        /// Uses the indexer, so adding an existing ID replaces its label instead of throwing.
        /// </summary>
        public void AddTarget(Guid targetID, string targetLabel)
        {
            targets[targetID] = targetLabel;
        }

        public void RemoveTarget(Guid targetID)
        {
            targets.Remove(targetID);
        }
        private string driveLetter;
        private Dictionary<Guid, string> targets;
        #endregion

        #region SKIPPED PATHS

        /// <summary>
        /// Returns the live list; changes the caller makes to it are saved.
        /// </summary>
        public List<string> GetSkippedPaths()
        {
            return skippedPaths;
        }

        /// <summary>
        /// Keeps the caller's list object itself, so later calls to AddSkippedPath and
        /// RemoveSkippedPath change that same list.
        /// </summary>
        public void SetSkippedPaths(List<string> paths)
        {
            skippedPaths = paths;
        }

        /// <summary>
        /// Skips a path already present, using exact string comparison. A list loaded from the file
        /// may still contain repeats.
        /// </summary>
        public void AddSkippedPath(string path)
        {
            if (!skippedPaths.Contains(path))
            {
                skippedPaths.Add(path);
            }
        }

        /// <summary>
        /// Removes only the first entry equal to the path.
        /// </summary>
        public void RemoveSkippedPath(string path)
        {
            skippedPaths.Remove(path);
        }
        private List<string> skippedPaths;
        #endregion
    }
}
