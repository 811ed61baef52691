// Stand-in for WMI (System.Management) off Windows, where WMI does not exist. It answers the classes that
// PRIDABEX asks for from the USB keys of the folder named by the environment variable USB_KEYS: each file X.img
// in it (X from D to Z) is a USB key attached as drive X:, on physical disk N = X - 'C', as big as the file.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace System.Management
{
    public class ManagementClass
    {
        private readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            List<ManagementObject> instances = new List<ManagementObject>();
            string folder = Environment.GetEnvironmentVariable("USB_KEYS");

            for (char letter = 'D'; letter <= 'Z' && !string.IsNullOrEmpty(folder); letter++)
            {
                string image = Path.Combine(folder, letter + ".img");
                if (!File.Exists(image))
                {
                    continue;
                }

                string drive = letter + ":";
                int disk = letter - 'C';
                Dictionary<string, object> properties = new Dictionary<string, object>();
                switch (className)
                {
                    case "Win32_Volume":
                        properties["DriveLetter"] = drive;
                        properties["DriveType"] = 2u;
                        properties["Label"] = ReadVolumeLabel(image);
                        break;
                    case "Win32_LogicalDisk":
                        properties["Caption"] = drive;
                        properties["Description"] = "Removable Disk";
                        properties["VolumeName"] = ReadVolumeLabel(image);
                        break;
                    case "Win32_LogicalDiskToPartition":
                        properties["Antecedent"] = string.Format("\\\\.\\root\\cimv2:Win32_DiskPartition.DeviceID=\"Disk #{0}, Partition #0\"", disk);
                        properties["Dependent"] = string.Format("\\\\.\\root\\cimv2:Win32_LogicalDisk.DeviceID=\"{0}\"", drive);
                        break;
                    case "Win32_DiskDrive":
                        properties["DeviceID"] = "\\\\.\\PHYSICALDRIVE" + disk;
                        properties["Size"] = (ulong)new FileInfo(image).Length;
                        properties["Caption"] = Path.GetFileName(image);
                        break;
                    default:
                        // An unknown class throws ArgumentException here, and only when at least
                        // one image exists; System.Management instead throws ManagementException
                        // (invalid class) when the collection is enumerated.
                        throw new ArgumentException("Invalid class: " + className);
                }
                instances.Add(new ManagementObject(properties));
            }
            return new ManagementObjectCollection(instances);
        }

        // The volume label entry in the root directory of the FAT32 volume in the key's first partition;
        // null when there is no such volume or no label.
        private static string ReadVolumeLabel(string image)
        {
            using (FileStream key = File.OpenRead(image))
            {
                byte[] mbr = ReadBytes(key, 0, 512);
                if (mbr[510] != 0x55 || mbr[511] != 0xAA)
                {
                    return null;
                }

                long volume = BitConverter.ToUInt32(mbr, 0x1C6) * 512L;
                byte[] boot = ReadBytes(key, volume, 512);
                if (boot[510] != 0x55 || boot[511] != 0xAA || Encoding.ASCII.GetString(boot, 0x52, 8) != "FAT32   ")
                {
                    return null;
                }

                int bytesPerSector = BitConverter.ToUInt16(boot, 0x0B);
                int clusterBytes = boot[0x0D] * bytesPerSector;
                long fat = volume + BitConverter.ToUInt16(boot, 0x0E) * (long)bytesPerSector;
                long data = fat + boot[0x10] * (long)BitConverter.ToUInt32(boot, 0x24) * bytesPerSector;
                uint cluster = BitConverter.ToUInt32(boot, 0x2C);

                // Walks the root directory's cluster chain through the first FAT
                while (cluster >= 2 && cluster < 0x0FFFFFF8)
                {
                    byte[] entries = ReadBytes(key, data + (cluster - 2) * (long)clusterBytes, clusterBytes);
                    for (int entry = 0; entry < clusterBytes; entry += 32)
                    {
                        if (entries[entry] == 0)
                        {
                            return null;
                        }
                        if (entries[entry] != 0xE5 && entries[entry + 11] == 0x08)
                        {
                            return Encoding.ASCII.GetString(entries, entry, 11).TrimEnd(' ');
                        }
                    }
                    cluster = BitConverter.ToUInt32(ReadBytes(key, fat + cluster * 4L, 4), 0) & 0x0FFFFFFF;
                }
                return null;
            }
        }

        private static byte[] ReadBytes(FileStream key, long position, int count)
        {
            byte[] buffer = new byte[count];
            key.Position = position;
            key.Read(buffer, 0, count);
            return buffer;
        }
    }

    /// <summary>
    /// Only enumeration is offered; the library's collection also has Count and CopyTo and is
    /// IDisposable.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            this.instances = instances;
        }

        public IEnumerator GetEnumerator()
        {
            return instances.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            // A missing property throws KeyNotFoundException in this stub, unlike
            // System.Management, which throws ManagementException (not found).
            get { return properties[propertyName]; }
        }
    }
}
