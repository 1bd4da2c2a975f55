/*
 * Round-trips the source and target configuration files through a new temporary folder that plays
 * the volume root, and checks that files whose header names another version are refused. The
 * constructor creates the folder and Dispose removes it with its contents, so each test starts
 * empty. Every check writes with Save and then builds a second instance on the same folder, so the
 * values must come back from the file and not from memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WELLEVIK;
using Xunit;

namespace ShadowCopyCloner.Tests
{
    public class ConfigTests : IDisposable
    {
        /// <summary>
        /// The trailing slash lets FileName constants be appended directly, and the GUID gives each
        /// test instance its own folder.
        /// </summary>
        readonly string _volume = Path.Combine(Path.GetTempPath(), "scc-config-" + Guid.NewGuid().ToString("N")) + "/";
        /// <summary>
        /// A fixed value with whole seconds, compared for exact equality after the file is read
        /// back.
        /// </summary>
        readonly DateTime _lastBackup = new DateTime(2024, 1, 3, 14, 5, 9);

        public ConfigTests()
        {
            Directory.CreateDirectory(_volume);
        }

        public void Dispose()
        {
            Directory.Delete(_volume, true);
        }

        [Fact]
        public void SourceConfigKeepsTargetsSkippedPathsAndLastBackup()
        {
            SccSourceConfig config = new SccSourceConfig(_volume);
            Guid target = Guid.NewGuid();
            config.AddTarget(target, "Backup");
            config.AddSkippedPath("\\Temp");
            config.AddSkippedPath("\\Users\\Bob\\big.iso");
            // Adding "\Temp" a second time must not make a duplicate, because the list read back
            // holds it once.
            config.AddSkippedPath("\\Temp");
            // Removing one of the two distinct paths leaves "\Temp" as the only entry.
            config.RemoveSkippedPath("\\Users\\Bob\\big.iso");
            config.LastBackup = _lastBackup;
            config.Save();

            // The matching BackupID shows that the identifier is stored in the file and not made
            // again on each construction.
            SccSourceConfig read = new SccSourceConfig(_volume);
            Assert.Equal(config.BackupID, read.BackupID);
            Assert.Equal(new Dictionary<Guid, string> { { target, "Backup" } }, read.GetTargets());
            Assert.Equal(new[] { "\\Temp" }, read.GetSkippedPaths());
            Assert.Equal(_lastBackup, read.LastBackup);
        }

        [Fact]
        public void TargetConfigIsReadOnlyAfterSaveAndReadsBack()
        {
            SccTargetConfig config = new SccTargetConfig(_volume);
            config.SourceID = Guid.NewGuid();
            config.SourceLabel = "System";
            config.LastBackup = _lastBackup;
            config.BackupOS = "Windows";
            config.SourceDiskSignature = 0xDEADBEEF;
            config.SourceVolumeSerialNumber = 0x1122334455667788;
            config.SetSkippedPaths(new List<string> { "\\Temp" });
            config.Save();
            config.Save(); // over its own read-only file

            // Masking with ReadOnly tests only that bit, so other attributes on the file don't
            // affect the check.
            Assert.Equal(Win32.FileAttributes.ReadOnly, FileSystem.GetFileAttributes(_volume + SccTargetConfig.FileName) & Win32.FileAttributes.ReadOnly);
            SccTargetConfig read = new SccTargetConfig(_volume);
            Assert.Equal(config.BackupID, read.BackupID);
            Assert.Equal(config.SourceID, read.SourceID);
            Assert.Equal("System", read.SourceLabel);
            Assert.Equal(_lastBackup, read.LastBackup);
            Assert.Equal("Windows", read.BackupOS);
            // 0xDEADBEEF is a uint literal and the next value has the UL suffix, so each compares
            // with the property's unsigned type.
            Assert.Equal(0xDEADBEEF, read.SourceDiskSignature);
            Assert.Equal(0x1122334455667788UL, read.SourceVolumeSerialNumber);
        }

        [Fact]
        public void ConfigFilesOfAnotherVersionAreRefused()
        {
            // Each file holds only a header line with a different version number;
            // Assert.Throws<Exception> passes only on that exact type, not a subclass.
            File.WriteAllText(_volume + SccSourceConfig.FileName, "SCC SOURCE CONFIGURATION FILE VERSION 2\n");
            File.WriteAllText(_volume + SccTargetConfig.FileName, "SCC TARGET CONFIGURATION FILE VERSION 2\n");

            Assert.Throws<Exception>(() => new SccSourceConfig(_volume));
            Assert.Throws<Exception>(() => new SccTargetConfig(_volume));
        }
    }
}
