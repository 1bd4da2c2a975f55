/*
 * Runs whole Quick Clones through Machine.Clone, which hooks the log event and calls
 * Program.RunClone. The tests check the result flags, the copied files, the log file on both
 * volumes and the two configs that pair source and target. NewClone builds every clone with the
 * same flags and passes the skipped paths saved in the source config as the ignore list. Skip
 * paths must therefore be saved before NewClone is called. Further cases cover the order of
 * completion against the log copy, a second run of one instance, an abort from the log handler and
 * a target too small for the data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ShadowCopyCloner.Tests
{
    /// <summary>
    /// Quick Clones from QuickClone.Start to CloneCompletedEvent, as the clone command runs them
    /// once its licence check has passed.
    /// </summary>
    public class QuickCloneTests : IDisposable
    {
        readonly Machine _machine;
        readonly List<string> _log = new List<string>();

        public QuickCloneTests()
        {
            // F: is declared with 1000 bytes, far below the other volumes, for the space test.
            _machine = new Machine("C: System 1073741824 0 0", "D: Backup 1073741824 1 0", "F: Tiny 1000 2 0");
        }

        public void Dispose()
        {
            _machine.Dispose();
        }

        QuickClone NewClone(string target, bool makeBootable = false)
        {
            // The ignore list is the one the clone command passes: the source config's skipped paths.
            return new QuickClone(_machine.Root("C:"), _machine.Root(target), true, false, false, true, true, makeBootable, true,
                new SccSourceConfig(_machine.Root("C:")).GetSkippedPaths());
        }

        [Fact]
        public void CloneCopiesFilesLeavesSkippedPathsAndPairsTheConfigs()
        {
            _machine.Write("C:", "Users/Bob/notes.txt", "notes");
            _machine.Write("C:", "Temp/big.iso", "skip me");
            SccSourceConfig skipList = new SccSourceConfig(_machine.Root("C:"));
            skipList.AddSkippedPath("\\Temp");
            // Saved before NewClone, because NewClone reads the skip list from the file when it
            // builds the clone.
            skipList.Save();

            QCCompletedEventArgs result = Machine.Clone(NewClone("D:"), _log);

            Assert.False(result.CompletedWithErros);
            Assert.False(result.DidAbort);
            string target = _machine.Root("D:");
            Assert.Equal("notes", File.ReadAllText(target + "Users/Bob/notes.txt"));
            Assert.False(Directory.Exists(target + "Temp"));
            string sourceLog = File.ReadAllText(_machine.Root("C:") + QuickClone.LogFileName);
            Assert.Contains("Cloning finished on", sourceLog);
            // The target's copy of the log must match the source log's text exactly.
            Assert.Equal(sourceLog, File.ReadAllText(target + QuickClone.LogFileName));
            SccSourceConfig source = new SccSourceConfig(_machine.Root("C:"));
            SccTargetConfig pair = new SccTargetConfig(target);
            // Pairing runs both ways: the source lists the target's BackupID, and the target
            // stores the source's BackupID and its label from the volume line.
            Assert.True(source.IsPairedWith(pair.BackupID));
            Assert.Equal(source.BackupID, pair.SourceID);
            Assert.Equal("System", pair.SourceLabel);
            Assert.NotEqual(DateTime.MinValue, source.LastBackup);
            // LastBackup was really set, not left at MinValue, and both sides hold the same value.
            Assert.Equal(source.LastBackup, pair.LastBackup);
            // The clone leaves the saved skip list as it was.
            Assert.Equal(new[] { "\\Temp" }, source.GetSkippedPaths());
        }

        [Fact]
        public void CompletionIsRaisedOnceTheLogIsCopiedToTheTarget()
        {
            _machine.Write("C:", "file.txt", "x");
            QuickClone qc = NewClone("D:");
            string targetLog = _machine.Root("D:") + QuickClone.LogFileName;
            bool copiedAtCompletion = false;
            // The handler runs when completion is raised, so it records whether the finished log
            // was already on the target at that moment.
            qc.CloneCompletedEvent += delegate
            {
                copiedAtCompletion = File.Exists(targetLog) && File.ReadAllText(targetLog).Contains("Cloning finished on");
            };

            Machine.Clone(qc, _log);

            Assert.True(copiedAtCompletion);
        }

        [Fact]
        public void ASecondRunIgnoresAndSkipsTheSamePathsAsTheFirst()
        {
            _machine.Write("C:", "pagefile.sys", new string('x', 100000));
            SccSourceConfig skipList = new SccSourceConfig(_machine.Root("C:"));
            skipList.AddSkippedPath("\\Temp");
            skipList.Save();
            QuickClone qc = NewClone("D:");

            Machine.Clone(qc, _log);
            // The same QuickClone instance runs a second time, so state kept from the first run
            // carries into the second.
            QCCompletedEventArgs second = Machine.Clone(qc, _log);

            // Counted twice, the page file would leave less than nothing required: no room.
            Assert.False(second.CompletedWithErros);
            // The clone must not write its ignored paths into the config, so only "\Temp" is
            // stored.
            Assert.Equal(new[] { "\\Temp" }, new SccSourceConfig(_machine.Root("C:")).GetSkippedPaths());
        }

        [Fact]
        public void AbortEndsTheCloneWithDidAbort()
        {
            _machine.Write("C:", "file.txt", "x");
            QuickClone qc = NewClone("D:");

            QCCompletedEventArgs result = Machine.Clone(qc, _log, line =>
            {
                // Abort is requested from the log handler at the shadow copy step, before any file
                // is copied, so nothing reaches the target.
                if (line.StartsWith("Creating Volume Shadow Copy"))
                {
                    qc.Abort();
                }
            });

            Assert.True(result.DidAbort);
            // An abort is not an error: DidAbort is true and CompletedWithErros stays false.
            Assert.False(result.CompletedWithErros);
            Assert.Contains("Clone Aborted.", _log);
            Assert.False(File.Exists(_machine.Root("D:") + "file.txt"));
        }

        [Fact]
        public void TooSmallTargetEndsWithErrorsAndTheSpaceMessage()
        {
            // 5000 bytes against F:'s declared 1000 can't fit even before any reserve, so the
            // clone must stop before copying.
            _machine.Write("C:", "file.txt", new string('x', 5000));

            QCCompletedEventArgs result = Machine.Clone(NewClone("F:"), _log);

            Assert.True(result.CompletedWithErros);
            Assert.Contains(_log, l => l.Contains("Target does not have enough space available to complete the backup (10% reserved)."));
            Assert.False(File.Exists(_machine.Root("F:") + "file.txt"));
        }
    }
}
