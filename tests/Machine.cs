using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

// Tests share the process's SCC_MACHINE, WINDIR and SCC_CRASH_REPORT_URL: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShadowCopyCloner.Tests
{
    /// <summary>
    /// A stand-in machine folder of its own (see stubs/): volumes given as `NAME LABEL SIZE DISK
    /// PARTITION` lines, each with its root folder, and SCC_MACHINE pointing at it.
    /// </summary>
    sealed class Machine : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "scc-test-" + Guid.NewGuid().ToString("N"));

        public Machine(params string[] volumes)
        {
            foreach (string line in volumes)
            {
                Directory.CreateDirectory(Folder + "/" + line.Split(' ')[0]);
            }
            File.WriteAllLines(Folder + "/volumes", volumes);
            Environment.SetEnvironmentVariable("SCC_MACHINE", Folder);
        }

        /// <summary>The volume's root, as the program names it.</summary>
        public string Root(string volume)
        {
            return Folder + "/" + volume + "/";
        }

        public string Write(string volume, string path, string text)
        {
            string full = Root(volume) + path;
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }

        /// <summary>
        /// A sparse disk image PhysicalDriveN of 64 sectors: an MBR with partitions of 16 sectors
        /// from sector 2 on, each starting with a boot sector that names BOOTMGR.
        /// </summary>
        public string MakeDisk(int disk, int partitions = 1, bool signature = true, int active = -1)
        {
            string image = Folder + "/PhysicalDrive" + disk;
            using (FileStream f = File.Create(image))
            {
                f.SetLength(64 * 512);
                byte[] mbr = new byte[512];
                for (int p = 0; p < partitions; p++)
                {
                    mbr[446 + 16 * p] = (byte)(p == active ? 0x80 : 0);
                    mbr[446 + 16 * p + 4] = 0x07;
                    BitConverter.GetBytes(2u + 16u * (uint)p).CopyTo(mbr, 446 + 16 * p + 8);
                    BitConverter.GetBytes(16u).CopyTo(mbr, 446 + 16 * p + 12);
                    f.Position = (2 + 16 * p) * 512 + 3;
                    f.Write(Encoding.ASCII.GetBytes("NTFS    "), 0, 8);
                    f.Position = (2 + 16 * p) * 512 + 0x180;
                    f.Write(Encoding.ASCII.GetBytes("BOOTMGR"), 0, 7);
                }
                if (signature)
                {
                    mbr[510] = 0x55;
                    mbr[511] = 0xAA;
                }
                f.Position = 0;
                f.Write(mbr, 0, 512);
            }
            return @"\\.\PhysicalDrive" + disk;
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Runs a clone to its end as the program does, and gives the log lines it raised.
        /// </summary>
        public static QCCompletedEventArgs Clone(QuickClone qc, List<string> log, Action<string> onLogLine = null)
        {
            qc.LogUpdatedEvent += delegate(object sender, QCLogUpdateEventArgs e)
            {
                log.Add(e.NewLogEntry);
                if (onLogLine != null)
                {
                    onLogLine(e.NewLogEntry);
                }
            };
            return Program.RunClone(qc);
        }
    }
}
