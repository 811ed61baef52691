/*
 * Holds a drive's geometry counts, sector size, media flag, name, total size and device number as
 * settable properties, with no logic linking or checking them.
 */
using Microsoft.Win32.SafeHandles;
using System.Security;
using System.Management;
using Microsoft.Win32;

namespace PRIDABEX
{
    internal class MediaInfo
    {
		/// <summary>
		/// Signed long, unlike the uint counts below.
		/// </summary>
		public long totalCylinders { get; set; }
		public uint totalTracks { get; set; }
		public uint totalSectors { get; set; }
		public uint tracksPerCylinder { get; set; }
		public uint sectorsPerTrack { get; set; }
		public uint bytesPerSector { get; set; }
		public NativeMethods.FMIFS_MEDIA_FLAG driveType { get; set; }
		public string driveName { get; set; }
		public long driveTotalSize { get; set; }
		public int storageDeviceNumber { get; set; }
    }
}
