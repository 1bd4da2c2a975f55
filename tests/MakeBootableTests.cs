using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ShadowCopyCloner.Tests
{
    /// <summary>
    /// The make-bootable option of a Quick Clone on disk images. Under Mono the system directory is
    /// empty, so Utilities.MakeBootable stops at its system-disk lookup and the clone goes on.
    /// The refusals also show a message box: with no display it throws, and the clone's own catch
    /// ends it with errors.
    /// </summary>
    public class MakeBootableTests : IDisposable
    {
        readonly Machine _machine = new Machine("C: System 1073741824 0 0", "E: Data 1073741824 0 1", "D: Backup 1073741824 1 0");
        readonly List<string> _log = new List<string>();

        public MakeBootableTests()
        {
            _machine.MakeDisk(0, partitions: 2);
            _machine.Write("C:", "Windows/notes.txt", "notes");
        }

        public void Dispose()
        {
            _machine.Dispose();
        }

        QCCompletedEventArgs CloneBootable(string target)
        {
            return Machine.Clone(new QuickClone(_machine.Root("C:"), _machine.Root(target), false, false, false, false, false, true, false, null), _log);
        }

        [Fact]
        public void PreChecksPassAndTheLogHoldsBothMbrDumps()
        {
            _machine.MakeDisk(1);

            QCCompletedEventArgs result = CloneBootable("D:");

            Assert.False(result.CompletedWithErros);
            Assert.Contains("Making target bootable...", _log);
            Assert.Contains("MakeBootable failed.", _log);
            Assert.True(File.Exists(_machine.Root("D:") + "Windows/notes.txt"));
            string log = File.ReadAllText(_machine.Root("C:") + QuickClone.LogFileName);
            Assert.Contains("Hex-Dump of Source MBR:" + Environment.NewLine + "  0: 00", log);
            Assert.Contains("Hex-Dump of Target MBR:", log);
            Assert.Contains("496: 00 00 00 00  00 00 00 00  00 00 00 00  00 00 55 AA", log);
        }

        [Theory]
        [InlineData("E:", true, -1, "the source and target volumes are on the same hard drive")]
        [InlineData("D:", false, -1, "it does not have a standard MBR")]
        [InlineData("D:", true, 1, "there is a different active partition on the target disk")]
        public void RefusedTargetsEndWithErrors(string target, bool signature, int active, string reason)
        {
            _machine.MakeDisk(1, partitions: 2, signature: signature, active: active);

            QCCompletedEventArgs result = CloneBootable(target);

            Assert.True(result.CompletedWithErros);
            Assert.Contains(_log, l => l.StartsWith("Cannot make the target bootable because " + reason));
            Assert.False(File.Exists(_machine.Root(target) + "Windows/notes.txt"));
        }
    }
}
