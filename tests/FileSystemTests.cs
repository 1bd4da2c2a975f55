/*
 * Tests Utilities.CloneDirectory and the FileSystem calls it rests on, using the C: and D: roots
 * of a Machine. Clone copies C: to D: with a 4096-byte buffer and fixed flags, and gathers the
 * routine's log lines in _log. The tests vary only the synchronize flag and the two path lists.
 * Timestamps, attributes, hard links and a symbolic link made with the external ln tool are
 * checked on the target, along with truncation by BackupData and removal of read-only trees by
 * SafeDeletePath.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using WELLEVIK;
using Xunit;

namespace ShadowCopyCloner.Tests
{
    /// <summary>The copy routine and the file calls it rests on, over the kernel32 stand-in.</summary>
    public class FileSystemTests : IDisposable
    {
        readonly Machine _machine = new Machine("C: System 1073741824 0 0", "D: Backup 1073741824 1 0");
        readonly List<string> _log = new List<string>();

        public void Dispose()
        {
            _machine.Dispose();
        }

        void Clone(bool synchronize, List<string> ignorePaths, List<string> deleteIgnorePaths)
        {
            // CloneDirectory takes abort by ref, and nothing here sets it, so no abort is
            // requested during the copy.
            bool abort = false;
            // The source root is also the third argument, and every callback but _log.Add discards
            // what it gets.
            Utilities.CloneDirectory(ref abort, _machine.Root("C:"), _machine.Root("D:"), _machine.Root("C:"), 4096,
                synchronize, false, true, false, true, p => { }, _log.Add, b => { }, b => { }, ignorePaths, deleteIgnorePaths);
        }

        static void Run(string file, string arguments)
        {
            // The program is started directly, and a nonzero exit code fails the test here and not
            // later at the link checks.
            using (Process p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void CloneCopiesTreeTimesAttributesHardAndSymbolicLinks()
        {
            string deep = _machine.Write("C:", "Users/Bob/Docs/deep.txt", "deep");
            // 10000 bytes can't fit in the single 4096-byte buffer that Clone passes.
            string hidden = _machine.Write("C:", "Users/hidden.txt", new string('x', 10000));
            DateTime stamp = new DateTime(2001, 2, 3, 4, 5, 6);
            File.SetLastWriteTime(deep, stamp);
            FileSystem.SetFileAttributes(hidden, Win32.FileAttributes.Hidden);
            string linked = _machine.Write("C:", "a.txt", "linked");
            // b.txt is a second name for a.txt, so the target must show a link count of 2 and the
            // same file index for both, not two copies.
            FileSystem.CreateHardlink(_machine.Root("C:") + "b.txt", linked);
            _machine.Write("C:", "single.txt", "single");
            // The link target is relative, so on the clone it points at the copied single.txt,
            // which the final content check reads through the link.
            Run("ln", "-s single.txt \"" + _machine.Root("C:") + "link\"");

            Clone(false, new List<string>(), new List<string>());

            string target = _machine.Root("D:");
            Assert.Equal("deep", File.ReadAllText(target + "Users/Bob/Docs/deep.txt"));
            Assert.Equal(stamp, File.GetLastWriteTime(target + "Users/Bob/Docs/deep.txt"));
            Assert.Equal(new string('x', 10000), File.ReadAllText(target + "Users/hidden.txt"));
            Assert.Equal(Win32.FileAttributes.Hidden, FileSystem.GetFileAttributes(target + "Users/hidden.txt") & Win32.FileAttributes.Hidden);
            ulong indexA, indexB;
            Assert.Equal(2u, FileSystem.GetHardlinkData(target + "a.txt", out indexA));
            FileSystem.GetHardlinkData(target + "b.txt", out indexB);
            Assert.Equal(indexA, indexB);
            Assert.True(FileSystem.GetFSEntryInfo(target + "link").IsSymbolicLink);
            Assert.Equal("single", File.ReadAllText(target + "link"));
        }

        [Fact]
        public void SynchronizeDeletesTargetOnlyEntriesButNotDeleteIgnoredOnesAndIgnoredPathsStayBehind()
        {
            _machine.Write("C:", "keep.txt", "source");
            _machine.Write("C:", "Temp/skip.txt", "skipped");
            _machine.Write("D:", "old/stale.txt", "stale");
            _machine.Write("D:", "Config.txt", "target's own");

            // The "\TEMP" ignore path differs in case from the Temp folder, yet that folder is not
            // copied. Config.txt exists only on the target and survives synchronize through the
            // delete-ignore list, while old/ is deleted.
            Clone(true, new List<string> { "\\TEMP" }, new List<string> { "\\Config.txt" });

            string target = _machine.Root("D:");
            Assert.True(File.Exists(target + "keep.txt"));
            Assert.False(Directory.Exists(target + "old"));
            Assert.True(File.Exists(target + "Config.txt"));
            Assert.False(Directory.Exists(target + "Temp"));
            Assert.Contains(_log, l => l.StartsWith("Ignored: "));
        }

        [Fact]
        public void BackupDataOverALongerFileLeavesOnlyTheSourceBytes()
        {
            string source = _machine.Write("C:", "notes.txt", "new");
            string target = _machine.Write("D:", "notes.txt", "old and longer");

            // Source text is 3 bytes and target 14, and afterwards the target holds only the 3, so
            // the longer destination is cut to the source length.
            FileSystem.BackupData(source, target, new byte[4096], false);

            Assert.Equal("new", File.ReadAllText(target));
        }

        [Fact]
        public void SafeDeletePathRemovesReadOnlyTree()
        {
            string file = _machine.Write("D:", "tree/sub/file.txt", "x");
            FileSystem.SetFileAttributes(file, Win32.FileAttributes.ReadOnly);
            // Both the file and its folder are read-only, and the folder keeps its Directory bit;
            // the test checks SafeDeletePath still removes the whole tree.
            FileSystem.SetFileAttributes(_machine.Root("D:") + "tree/sub", Win32.FileAttributes.ReadOnly | Win32.FileAttributes.Directory);

            FileSystem.SafeDeletePath(_machine.Root("D:") + "tree");

            Assert.False(FileSystem.DirectoryExists(_machine.Root("D:") + "tree"));
            Assert.False(FileSystem.FileExists(file));
        }
    }
}
