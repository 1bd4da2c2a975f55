// STAND-IN for WMI, which is part of the Windows host (Mono's own System.Management throws
// NotImplementedException). It has only the members that the cloner's Utilities uses, and it
// answers the three queries that Utilities builds from the stand-in machine folder named by
// SCC_MACHINE: its file `volumes` (a line a volume: NAME LABEL SIZE_BYTES DISK PARTITION, the
// volume's root the folder $SCC_MACHINE/NAME) and the disk images $SCC_MACHINE/PhysicalDriveN
// (512-byte sectors, sector 0 the MBR).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            // A property name that was never set throws KeyNotFoundException in this stub, where
            // System.Management throws ManagementException.
            get { return Properties[propertyName]; }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        readonly string _path;

        public ManagementObject(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Binds to the object that the path names: Win32_DiskDrive.DeviceID='\\\\.\\PhysicalDriveN', the
        /// backslashes of \\.\PhysicalDriveN escaped as in any object path.
        /// </summary>
        public void Get()
        {
            Match m = Regex.Match(_path, @"^Win32_DiskDrive\.DeviceID='\\\\\\\\\.\\\\PhysicalDrive(\d+)'$", RegexOptions.IgnoreCase);
            if (!m.Success || !Machine.Volumes().Exists(v => v.Disk == int.Parse(m.Groups[1].Value)))
            {
                // A path that does not match throws a plain Exception here, where
                // System.Management throws ManagementException with the NotFound status.
                throw new Exception("Not found: " + _path);
            }
            // Always 512 in this stub, whatever the disk; System.Management reports the drive's
            // own sector size.
            Properties["BytesPerSector"] = 512u;
        }
    }

    public class ManagementObjectSearcher
    {
        readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        /// <summary>
        /// The partition of a Win32_LogicalDisk, or the disk of a Win32_DiskPartition; no match
        /// gives an empty collection.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            List<ManagementBaseObject> found = new List<ManagementBaseObject>();
            Match logicalDisk = Regex.Match(_query, @"^ASSOCIATORS OF \{Win32_LogicalDisk\.DeviceID='((?:[^'\\]|\\.)*)'\} WHERE AssocClass = Win32_LogicalDiskToPartition$");
            Match partition = Regex.Match(_query, @"^ASSOCIATORS OF \{Win32_DiskPartition\.DeviceID='Disk #(\d+), Partition #(\d+)'\} WHERE AssocClass = Win32_DiskDriveToDiskPartition$");
            foreach (Machine.Volume v in Machine.Volumes())
            {
                if (logicalDisk.Success && Regex.Replace(logicalDisk.Groups[1].Value, @"\\(.)", "$1") == v.Root)
                {
                    ManagementObject o = new ManagementObject(null);
                    o.Properties["DiskIndex"] = (uint)v.Disk;
                    o.Properties["Index"] = (uint)v.Partition;
                    o.Properties["DeviceID"] = "Disk #" + v.Disk + ", Partition #" + v.Partition;
                    o.Properties["StartingOffset"] = (ulong)Machine.PartitionStartSector(v.Disk, v.Partition) * 512;
                    found.Add(o);
                    break;
                }
                if (partition.Success && v.Disk == int.Parse(partition.Groups[1].Value) && v.Partition == int.Parse(partition.Groups[2].Value))
                {
                    byte[] mbr = Machine.ReadMbr(v.Disk);
                    ManagementObject o = new ManagementObject(null);
                    o.Properties["Index"] = (uint)v.Disk;
                    o.Properties["Signature"] = mbr == null ? 0u : BitConverter.ToUInt32(mbr, 440);
                    found.Add(o);
                    break;
                }
            }
            // Only the two association query shapes above are answered; any other query, even
            // valid WQL, gives an empty collection here, where System.Management runs it through
            // WMI.
            return new ManagementObjectCollection(found);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_objects);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            readonly List<ManagementBaseObject> _objects;
            int _index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> objects)
            {
                _objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return _objects[_index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return ++_index < _objects.Count;
            }

            public void Reset()
            {
                _index = -1;
            }

            public void Dispose()
            {
            }
        }
    }

    /// <summary>The stand-in machine folder, read on each call.</summary>
    static class Machine
    {
        public class Volume
        {
            public string Root;
            public int Disk;
            public int Partition;
        }

        static string Folder()
        {
            string m = Environment.GetEnvironmentVariable("SCC_MACHINE") ?? ".";
            return (m.StartsWith("/") ? m : Directory.GetCurrentDirectory() + "/" + m).TrimEnd('/');
        }

        public static List<Volume> Volumes()
        {
            List<Volume> volumes = new List<Volume>();
            string file = Folder() + "/volumes";
            if (!File.Exists(file))
            {
                return volumes;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 5)
                {
                    volumes.Add(new Volume { Root = Folder() + "/" + f[0], Disk = int.Parse(f[3]), Partition = int.Parse(f[4]) });
                }
            }
            return volumes;
        }

        public static byte[] ReadMbr(int disk)
        {
            string image = Folder() + "/PhysicalDrive" + disk;
            if (!File.Exists(image))
            {
                return null;
            }
            byte[] mbr = new byte[512];
            using (FileStream f = File.OpenRead(image))
            {
                return f.Read(mbr, 0, 512) == 512 ? mbr : null;
            }
        }

        public static uint PartitionStartSector(int disk, int partition)
        {
            byte[] mbr = ReadMbr(disk);
            return mbr == null || partition < 0 || partition > 3 ? 0 : BitConverter.ToUInt32(mbr, 446 + 16 * partition + 8);
        }
    }
}
