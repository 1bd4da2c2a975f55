/*
 * Exercises the MBR helpers in Utilities on disk images from Machine.MakeDisk, and the lookups
 * from a volume root to its disk, partition, offset, signature and boot sector. Reads through a
 * volume root must land on the image whose number the volume line gives.
 */
using System;
using Xunit;

namespace ShadowCopyCloner.Tests
{
    /// <summary>Raw disk reads and writes on a disk image, and what WMI says of it.</summary>
    public class DiskTests : IDisposable
    {
        /// <summary>
        /// Each line gives name, label, size, disk and partition, so E: is disk 0's second
        /// partition and D: sits on disk 1.
        /// </summary>
        readonly Machine _machine = new Machine("C: System 1073741824 0 0", "E: Data 1073741824 0 1", "D: Backup 1073741824 1 0");

        public void Dispose()
        {
            _machine.Dispose();
        }

        [Fact]
        public void MbrValidityAndActivePartition()
        {
            string disk = _machine.MakeDisk(0, partitions: 2);
            string unsigned = _machine.MakeDisk(1, signature: false);

            Assert.True(Utilities.MbrIsValid(disk));
            Assert.False(Utilities.MbrIsValid(unsigned));
            // -1 means no active partition, since MakeDisk leaves every boot flag at zero unless
            // active is given.
            Assert.Equal(-1, Utilities.GetActivePartition(disk));
            Utilities.MarkPartitionActive(disk, 1, true);
            Assert.Equal(1, Utilities.GetActivePartition(disk));
            Utilities.MarkPartitionActive(disk, 1, false);
            Assert.Equal(-1, Utilities.GetActivePartition(disk));
            Assert.True(Utilities.MbrIsValid(disk));
        }

        [Fact]
        public void DiskSignaturePartitionOffsetAndNumbersComeFromTheDisk()
        {
            string disk = _machine.MakeDisk(0, partitions: 2);

            Utilities.WriteDiskSignature(disk, 0xCAFEF00D);

            Assert.Equal(0xCAFEF00D, Utilities.GetDiskSignature(_machine.Root("E:")));
            // MakeDisk starts partition p at sector 2 + 16 * p, so partition 1 starts at sector
            // 18, which is 18 * 512 bytes.
            Assert.Equal(18UL * 512, Utilities.GetPartitionOffset(_machine.Root("E:")));
            Assert.Equal(0, Utilities.GetDiskId(_machine.Root("E:")));
            Assert.Equal(1, Utilities.GetPartitionNumber(_machine.Root("E:")));
            Assert.Equal(1, Utilities.GetDiskId(_machine.Root("D:")));
            Assert.Contains("BOOTMGR", System.Text.Encoding.ASCII.GetString(Utilities.GetNTFSHeaderBytes(_machine.Root("E:"))));
        }
    }
}
