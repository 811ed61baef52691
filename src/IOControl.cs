/*
 * Prepares a USB drive to boot DOS by working directly with Windows. WMI queries list removable
 * volumes, map a drive letter to its \\.\PHYSICALDRIVEn path, and read the disk's size and
 * caption. Raw device handles are opened, optionally locked, queried for geometry, repartitioned
 * and dismounted through DeviceIoControl. FAT32 formatting goes through FormatEx, with progress
 * printed by a callback, and byte arrays from Fat32Constants are patched into the MBR and into the
 * volume's boot sector and its backup by sector-level read-modify-write. The MediaInfo filled by
 * GetPhysicalDriveInfo supplies the sector size for all sector arithmetic, so it must be obtained
 * before CreatePartition, ClearMBR or the boot-data writers run, and stepNumber is the only
 * mutable shared state.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Management;

namespace PRIDABEX
{
    public static class IOControl
    {
        // Here MAX_DATA_LENGTH should hold good, provided the MBR algorithm is not changed in future
        const int MAX_DATA_LENGTH = 512 * 16;

        /// <summary>
        /// Volume and disk control codes for DeviceIoControl. Lock, unlock and dismount are sent
        /// with no input or output buffer, while the geometry query fills a DISK_GEOMETRY_EX
        /// buffer.
        /// </summary>
        const uint FSCTL_LOCK_VOLUME = 0x00090018;
        const uint FSCTL_UNLOCK_VOLUME = 0x0009001C;
        const uint FSCTL_DISMOUNT_VOLUME = 0x00090020;
        const uint IOCTL_DISK_GET_DRIVE_GEOMETRY_EX = 0x000700A0;

        // This enum is used to specify whether to create MS-DOS or FreeDOS bootable USB key
        public enum DosType
        {
            FreeDOS,
            MSDos,
            /// <summary>
            /// None gets no special handling here: WriteLogicalBootData treats every value other
            /// than FreeDOS, None included, exactly like MSDos.
            /// </summary>
            None
        }

        //Used in formating the USB drive
        const int maxFat32Steps = 5; // max steps for FAT32 Quick Format
        /// <summary>
        /// Shared by all formatCallback calls; each STRUCTUREPROGRESS event increments it before it
        /// is printed, so the first event reports step 1.
        /// </summary>
        static Int32 stepNumber = 0;

        /// <summary>
        /// Dismounts the volume on the key.
        /// </summary>
        /// <param name="driveHandle">The target drive.</param>
        /// <param name="unlockHandle">Unlock the USB key handle?</param>
        /// <returns>True on success, otherwise false.</returns>
        public static bool UnmountHandle(IntPtr driveHandle, bool unlockHandle)
        {
            // Unlocks the device for use
            if(unlockHandle)
            {
                // The unlock happens before the dismount request. A failed unlock throws, while a
                // failed dismount returns false, so callers must handle both failure styles.
                if (!(unlockDrive(driveHandle)))
                    throw new Exception("Error when trying to unlock USB key for use. Please ensure USB key has not been unplugged from system or that another program is trying to use the USB key.");
            }

            // To unmount device
            uint dwReturn;

            // FSCTL_DISMOUNT_VOLUME takes no buffers; the result only says whether Windows
            // accepted the request on this handle.
            if (NativeMethods.DeviceIoControl(driveHandle, FSCTL_DISMOUNT_VOLUME, IntPtr.Zero, 0, IntPtr.Zero, 0, out dwReturn, IntPtr.Zero))
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Locks the USB drive for exclusive access.  Will fail if another program is trying to access the drive/partition.
        /// </summary>
        /// <param name="driveHandle">The target drive</param>
        /// <returns>True on success, otherwise false.</returns>
		private static bool lockDrive(IntPtr driveHandle)
        {
            // To lock device

            uint dwReturn;

            // Called from GetHandle when lockHandle is true; the lock lasts until unlockDrive runs
            // on the same handle or the handle is closed.
            if (NativeMethods.DeviceIoControl(driveHandle, FSCTL_LOCK_VOLUME, IntPtr.Zero, 0, IntPtr.Zero, 0, out dwReturn, IntPtr.Zero))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlocks the USB drive for exclusive access.  Will fail if another program is trying to access the drive/partition.
        /// </summary>
        /// <param name="driveHandle">The target drive</param>
        /// <returns>True on success, otherwise false.</returns>
        public static bool unlockDrive(IntPtr driveHandle)
        {
            // To Unlock device
            uint dwReturn;

            // Public so callers can release the lock without dismounting; UnmountHandle calls it
            // first when asked to.
            if (NativeMethods.DeviceIoControl(driveHandle, FSCTL_UNLOCK_VOLUME, IntPtr.Zero, 0, IntPtr.Zero, 0, out dwReturn, IntPtr.Zero))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check if the USB Key is of a valid type.
        /// </summary>
        /// <param name="drivePath"></param>
        /// <returns>True if valid, otherwise false.</returns>
        /// 
		public static bool IsValidDriveType(string drivePath)
        {
            // Don't work with C: drive.
            DriveInfo keyInfo = new DriveInfo(drivePath);
            // Accepts only fixed or removable drives, and rejects any whose root name contains an
            // uppercase C, so "C:\" is refused. DriveInfo throws for a path it cannot read as a
            // drive, and that exception is not caught here.
            if ((keyInfo.DriveType != DriveType.Fixed && keyInfo.DriveType != DriveType.Removable) || keyInfo.Name.Contains("C"))
                return false;
            else
                return true;
        }

        /// <summary>
        /// Finds the drive to work with (based on the drive letter).
        /// </summary>
        /// <param name="driveLetter"></param>
        /// <returns>The selected drive, if found</returns>
        public static string GetDrivePath(string driveLetter)
        {
            // Stays empty when no mapping matches the letter; GetDriveSize and GetDriveLabel then
            // find no disk with that DeviceID and return their defaults.
            string drivePath = string.Empty;
            try
            {
                // Win32_LogicalDiskToPartition pairs each logical disk (Dependent) with the
                // partition holding it (Antecedent), which is how a drive letter is traced to its
                // physical disk number.
                ManagementClass disks = new ManagementClass("Win32_LogicalDiskToPartition");
                ManagementObjectCollection diskCollection = disks.GetInstances();

                foreach (ManagementObject disk in diskCollection)
                {
                    // Case-insensitive substring test, so "e:" matches a Dependent path holding
                    // DeviceID="E:"; the break makes the first match win.
                    if (disk["Dependent"].ToString().ToLower().Contains(driveLetter.ToLower()))
                    {
                        string PhysicalToParition = disk["Antecedent"].ToString();
                        // The Antecedent path ends in DeviceID="Disk #1, Partition #0"; splitting
                        // on '#' and ',' makes element 1 the disk number "1", which yields
                        // \\.\PHYSICALDRIVE1.
                        drivePath = string.Format("\\\\.\\PHYSICALDRIVE{0}", PhysicalToParition.Split('#', ',')[1]);
                        break;
                    }
                }
                return drivePath;
            }
            catch (Exception ex)
            {
                // Any failure, such as a WMI error or an Antecedent in another format, is replaced
                // by this generic exception and the original detail is dropped.
                throw new Exception("Unable to get USB key information. USB Key may be corrupt. Please run Windows disk error check on USB key and try again.");
            }

        }

        public static Dictionary<string, string> GetPossibleDrives()
        {
            Dictionary<string, string> DriveDictionary = new Dictionary<string, string>();
            try
            {
                // Major version 6 selects Win32_Volume; any other value, lower or higher, falls
                // back to Win32_LogicalDisk.
                if (Environment.OSVersion.Version.Major == 6)
                {
                    ManagementClass volumes = new ManagementClass("Win32_Volume");
                    ManagementObjectCollection volumesCollection = volumes.GetInstances();

                    foreach (ManagementObject disk in volumesCollection)
                    {
                        // In Win32_Volume a DriveType of 2 means removable disk, so fixed, network
                        // and optical volumes are skipped.
                        if (disk["DriveType"].ToString() == "2")
                        {
                            // Keys are drive letters such as "E:", and values are labels, with an
                            // empty string when no label is set. A duplicate key makes Add throw,
                            // which ends in the generic exception below.
                            DriveDictionary.Add(disk["DriveLetter"].ToString(), disk["Label"] == null ? string.Empty : disk["Label"].ToString());
                        }
                    }
                }
                else
                {
                    ManagementClass disks = new ManagementClass("Win32_LogicalDisk");
                    ManagementObjectCollection diskCollection = disks.GetInstances();

                    foreach (ManagementObject disk in diskCollection)
                    {
                        // Filters on description text rather than a type code, so only disks whose
                        // Description contains "Removable" are listed.
                        if (disk["Description"].ToString().Contains("Removable"))
                        {
                            DriveDictionary.Add(disk["Caption"].ToString(), disk["VolumeName"] == null ? string.Empty : disk["VolumeName"].ToString());
                        }
                    }
                }
                return DriveDictionary;
            }
            catch (Exception ex)
            {
                // The original exception is discarded; callers only ever see this message.
                throw new Exception("Unable to get USB key information. USB Key may be corrupt. Please run Windows disk error check on USB key and try again.");
            }
        }

        public static ulong GetDriveSize(string driveLetter)
        {
            ulong driveSize = 0;
            // GetDrivePath runs outside the try, so its own exception reaches the caller
            // unchanged. An unmatched letter gives an empty path that matches no disk, and the
            // result is then 0.
            string drivePath = GetDrivePath(driveLetter);
            try
            {
                ManagementClass disks = new ManagementClass("Win32_DiskDrive");
                ManagementObjectCollection diskCollection = disks.GetInstances();

                foreach (ManagementObject disk in diskCollection)
                {
                    // Win32_DiskDrive DeviceID uses the same \\.\PHYSICALDRIVEn form that
                    // GetDrivePath builds, so a plain equality test selects the disk. There is no
                    // break, so a later match would overwrite an earlier one, and disks that
                    // report no Size are skipped.
                    if (disk["DeviceID"].ToString() == drivePath && disk["Size"] != null)
                    {
                        // Size comes back as a byte count in text form and is parsed into ulong.
                        driveSize = ulong.Parse(disk["Size"].ToString());
                    }
                }

                // 0 means either no matching disk or a disk that reported no size.
                return driveSize;
            }
            catch (Exception ex)
            {
                throw new Exception("Could not detect drive size. USB Key may be corrupt. Please run Windows disk error check on USB key and try again.");
            }
        }

        public static string GetDriveLabel(string driveLetter)
        {
            string driveLabel = string.Empty;
            // Same lookup as GetDriveSize, but it returns the matching disk's Caption text, or an
            // empty string when nothing matches.
            string drivePath = GetDrivePath(driveLetter);
            try
            {
                ManagementClass disks = new ManagementClass("Win32_DiskDrive");
                ManagementObjectCollection diskCollection = disks.GetInstances();

                foreach (ManagementObject disk in diskCollection)
                {
                    if (disk["DeviceID"].ToString() == drivePath && disk["Caption"] != null)
                    {
                        driveLabel = disk["Caption"].ToString();
                    }
                }
                return driveLabel;
            }
            catch (Exception ex)
            {
                throw new Exception("Could not detect drive size. USB Key may be corrupt. Please run Windows disk error check on USB key and try again.");
            }
        }

        /// <summary>
        /// mediaInfo is passed by ref so the caller's value receives the geometry. True means the
        /// IOCTL succeeded and every field was copied; false means Windows rejected the query and
        /// mediaInfo was not touched.
        /// </summary>
        internal static bool GetPhysicalDriveInfo(IntPtr driveHandle, ref MediaInfo mediaInfo)
        {
            try
            {
                NativeMethods.DISK_GEOMETRY_EX diskGeometry = new NativeMethods.DISK_GEOMETRY_EX();
                diskGeometry.Geometry = new NativeMethods.DISK_GEOMETRY();

                // Unmanaged buffer sized to the marshalled layout of DISK_GEOMETRY_EX; the IOCTL
                // writes into it and PtrToStructure copies it back into managed memory.
                IntPtr pbuffer = Marshal.AllocHGlobal(Marshal.SizeOf(diskGeometry));


                uint retSize = 0;

                // Get the drive geometry using an IOCTL
                if (!NativeMethods.DeviceIoControl(driveHandle, IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, IntPtr.Zero, 0,
                pbuffer, (uint)Marshal.SizeOf(diskGeometry), out retSize, IntPtr.Zero))
                {
                    // Freed here because the early return skips the free at the end of the method.
                    Marshal.FreeHGlobal(pbuffer);
                    return false;
                }

                diskGeometry = (NativeMethods.DISK_GEOMETRY_EX)Marshal.PtrToStructure(pbuffer, diskGeometry.GetType()); //This only works if device has already been opened using handler

                // These fields drive all later sector arithmetic: bytesPerSector for every offset
                // in write_data and the sector helpers, and sectorsPerTrack and driveTotalSize for
                // CreatePartition.
                mediaInfo.driveTotalSize = diskGeometry.DiskSize;
                mediaInfo.driveType = diskGeometry.Geometry.MediaType;
                mediaInfo.bytesPerSector = diskGeometry.Geometry.BytesPerSector;
                mediaInfo.sectorsPerTrack = diskGeometry.Geometry.SectorsPerTrack;
                mediaInfo.totalCylinders = diskGeometry.Geometry.Cylinders;
                mediaInfo.tracksPerCylinder = diskGeometry.Geometry.TracksPerCylinder;
                Marshal.FreeHGlobal(pbuffer);
            }
            catch (Exception e)
            {
                // Any exception, including a marshalling failure, becomes this generic message.
                throw new Exception("Failed to get USB Key information. Please try again.");
            }

            return true;
        }

        /// <summary>
        /// Writes data to the specified offset of the buffer.
        /// </summary>
        /// <param name="driveHandle">The target drive</param>
        /// <param name="mediaInfo">Metadata describing the target drive</param>
        /// <param name="Position">Byte position to write the data to</param>
        /// <param name="inData">The data to write</param>
        /// <param name="offset">Offset added to the position</param>
        /// <returns>Returns -1 on error, otherwise 1.</returns>
        private static int write_data(IntPtr driveHandle, MediaInfo mediaInfo, UInt32 Position, byte[] inData, UInt32 offset)
        {

			// Read-modify-write: raw disk handles transfer whole sectors, so the method reads
			// every sector the data touches, patches the bytes in memory and writes those sectors
			// back, leaving the rest of each sector as it was.
			UInt32 FirstSector, LastSector, RequireBytes;
            Byte[] pSrcData = new Byte[MAX_DATA_LENGTH];
            // offset shifts the target; WriteLogicalBootData uses it to repeat each write inside
            // the backup boot sector.
            Position = Position + offset;
            // FirstSector rounds down and LastSector rounds up and is exclusive. With 512-byte
            // sectors, Position 0x52 plus offset 3072 gives 3154, so FirstSector is 6, and 100
            // bytes of data give LastSector (3154+100+511)/512 = 7, so exactly one sector is read
            // and written.
            FirstSector = Position / mediaInfo.bytesPerSector;
            LastSector = (Position + (uint)inData.Length + mediaInfo.bytesPerSector - 1) / mediaInfo.bytesPerSector;
            // RequireBytes measures the covering sector range, not inData, so the 8192-byte cap
            // allows at most 16 sectors of 512 bytes even for a short array that straddles a
            // boundary.
            RequireBytes = ((LastSector - FirstSector)) * mediaInfo.bytesPerSector;

            // This check is to ensure that we don't write beyond MAX_DATA_LENGTH bytes
            // to avoid dealing with large heap allocations unnecessarily
            if (RequireBytes > MAX_DATA_LENGTH)
                return -1;

            /* Read required number of sectors from disk to write data */
            if (0 >= _readSectors(driveHandle, mediaInfo, FirstSector, (LastSector - FirstSector), pSrcData))
                return -1;

            /* Now write in specified byte locations */
            inData.CopyTo(pSrcData, Position - (FirstSector * mediaInfo.bytesPerSector));


            /* Write back the data */
            if (0 >= _writeSectors(driveHandle, mediaInfo, FirstSector, (LastSector - FirstSector), pSrcData))
                return -1;

            // Reached only when both transfers report more than zero bytes. The data is copied at
            // Position minus FirstSector*bytesPerSector within the buffer, 82 in the example
            // above. Because read failures throw from _readSectors, -1 here mostly means the size
            // cap, a failed seek or a zero-byte transfer.
            return 1;
        }

        /// <summary>
        /// Writes data to the specified position of the buffer.
        /// </summary>
        /// <param name="driveHandle">The target drive</param>
        /// <param name="mediaInfo">Metadata describing the target drive</param>
        /// <param name="Position">Byte position to write the data to</param>
        /// <param name="inData">The data to write</param>
        /// <param name="offset">Offset added to the position</param>
        /// <returns>Returns -1 on error, otherwise 1.</returns>
        private static int write_data_non_destructive(IntPtr driveHandle, MediaInfo mediaInfo, UInt32 Position, byte[] inData, UInt32 offset)
        {

            // Same sector range, size cap and read-then-write sequence as write_data;
            // WritePhysicalBootData uses it for the partition-entry bytes at 446 and 450.
            UInt32 FirstSector, LastSector, RequireBytes;
            Byte[] pSrcData = new Byte[MAX_DATA_LENGTH];
            Position = Position + offset;
            FirstSector = Position / mediaInfo.bytesPerSector;
            LastSector = (Position + (uint)inData.Length + mediaInfo.bytesPerSector - 1) / mediaInfo.bytesPerSector;
            RequireBytes = ((LastSector - FirstSector)) * mediaInfo.bytesPerSector;

            // This check is to ensure that we don't write beyond MAX_DATA_LENGTH bytes
            // to avoid dealing with large heap allocations unnecessarily
            if (RequireBytes > MAX_DATA_LENGTH)
                return -1;

            /* Read required number of sectors from disk to write data */
            if (0 >= _readSectors(driveHandle, mediaInfo, FirstSector, (LastSector - FirstSector), pSrcData))
                return -1;

            inData.CopyTo(pSrcData, Position);


            /* Write back the data */
            if (0 >= _writeSectors(driveHandle, mediaInfo, FirstSector, (LastSector - FirstSector), pSrcData))
                return -1;

            // Returns 1 once the covering sectors are written back, and -1 for the size cap, a
            // failed seek or a zero-byte transfer.
            return 1;
        }

        /// <summary>
        /// Reads sectors from the USB key.
        /// </summary>
        /// <param name="driveHandle">The target drive</param>
        /// <param name="mediaInfo">Metadata describing the target drive</param>
        /// <param name="startSector">First sector to read</param>
        /// <param name="numSectors">Number of sectors to read</param>
        /// <param name="buffer">Buffer to hold the sector information once it has been read.</param>
        /// <param name="debug">Send error output to the console if true.</param>
        /// <returns>Returns -1 on error, otherwise the number of bytes read.</returns>
        private static int _readSectors(IntPtr driveHandle, MediaInfo mediaInfo, UInt32 startSector, UInt32 numSectors, Byte[] buffer, bool debug = false)
        {
            UInt32 toBeread, bytesRead;

            // Byte count handed to ReadFile. With 512-byte sectors, 16 sectors gives 8192 and
            // fills the buffer exactly, so numSectors must never exceed the buffer length divided
            // by bytesPerSector.
            toBeread = numSectors * mediaInfo.bytesPerSector;

            // Set the file pointer to the appropriate offset 
            Int64 iFilePointer = ((Int64)startSector) * mediaInfo.bytesPerSector;

            // Absolute seek from the start of the device. The product is computed in Int64, so
            // offsets beyond 4 GiB do not wrap.
            if (!NativeMethods.SetFilePointerEx(driveHandle, iFilePointer, IntPtr.Zero,
                                NativeMethods.EMoveMethod.Begin))
            {
                // A failed seek returns -1 silently here, unlike a failed read below.
                return -1;
            }

            // Read the required sectors from disk

            if (!NativeMethods.ReadFile(driveHandle, buffer, toBeread, out bytesRead, IntPtr.Zero))
            {
                // With debug false, which is the default write_data uses, a failed read throws;
                // only callers passing debug get the console line and -1.
                if (debug)
                {
                    Console.WriteLine(" StartSector:{0}, numSectors:{1}, sectorSize:{2}", startSector, numSectors, mediaInfo.bytesPerSector);
                }
                else
                {
                    throw new Exception("Could not read USB key. Please ensure USB key is plugged in, working, and no other program is currently trying to access the USB key.");
                }
                return -1;
            }

            // bytesRead can be smaller than requested, and callers only reject 0 or a negative
            // result.
            return (int)bytesRead;
        }

        /// <summary>
        /// Writes the buffered disk sectors to the USB Key.
        /// </summary>
        /// <param name="driveHandle">The target drive</param>
        /// <param name="mediaInfo">Metadata describing the target drive</param>
        /// <param name="startSector">First sector to write</param>
        /// <param name="numSectors">Number of sectors to write</param>
        /// <param name="buffer">Buffer holding the sector information to write.</param>
        /// <param name="debug">Send error output to the console if true.</param>
        /// <returns>Returns -1 on error, otherwise the number of bytes written.</returns>
        private static int _writeSectors(IntPtr driveHandle, MediaInfo mediaInfo, UInt32 startSector, UInt32 numSectors, Byte[] buffer, bool debug = false)
        {
            UInt32 toBeWritten=0, bytesWritten=0;

            // Byte count handed to WriteFile; the same buffer-length precondition as _readSectors
            // applies.
            toBeWritten = numSectors * mediaInfo.bytesPerSector;

            // Set the file pointer to the appropriate offset 
            Int64 iFilePointer = ((Int64)startSector) * mediaInfo.bytesPerSector;

            if (!NativeMethods.SetFilePointerEx(driveHandle, iFilePointer, IntPtr.Zero,
                                NativeMethods.EMoveMethod.Begin))
            {
                // Unlike _readSectors, a failed seek here throws unless debug is set.
                if (debug)
                {
                    Console.WriteLine(" StartSector:{0}, numSectors:{1}, sectorSize:{2}", startSector, numSectors, mediaInfo.bytesPerSector);
                }
                else
                {
                    throw new Exception("Could not write to USB key. Please ensure USB key is plugged in, working, and no other program is currently trying to access the USB key.");
                }
                return -1;
            }

            // Write the required sectors from disk
            if (!NativeMethods.WriteFile(driveHandle, buffer, toBeWritten, out bytesWritten, IntPtr.Zero))
                return -1;

            if (toBeWritten != (uint)(numSectors * mediaInfo.bytesPerSector))
                return -1;

            // Returns the bytes actually written. A failed WriteFile returns -1 without throwing,
            // so write_data reports it as -1 to its caller.
            return (int)bytesWritten;
        }

        /// <summary>
        /// Builds a one-partition MBR layout and applies it with IOCTL_DISK_SET_DRIVE_LAYOUT_EX,
        /// returning false when Windows rejects it. The geometry in mediaInfo must come from
        /// GetPhysicalDriveInfo.
        /// </summary>
        internal static bool CreatePartition(IntPtr driveHandle, MediaInfo mediaInfo)
        {
            NativeMethods.DRIVE_LAYOUT_INFORMATION_EX driveLayoutInfo = new NativeMethods.DRIVE_LAYOUT_INFORMATION_EX();
            driveLayoutInfo.PartitionStyle = NativeMethods.PARTITION_STYLE.PARTITION_STYLE_MBR;
            // Four entries are declared to match the four MBR table slots; entries 1 to 3 keep
            // their default values.
            driveLayoutInfo.PartitionCount = 4;
            // The disk signature is the current tick count cast to int, so it differs between
            // runs.
            driveLayoutInfo.DriveLayoutInformation.Mbr.Signature = (int)DateTime.Now.Ticks;
            driveLayoutInfo.PartitionEntry = new NativeMethods.PARTITION_INFORMATION_EX[4];
            driveLayoutInfo.PartitionEntry[0] = new NativeMethods.PARTITION_INFORMATION_EX();
            driveLayoutInfo.PartitionEntry[0].PartitionStyle = NativeMethods.PARTITION_STYLE.PARTITION_STYLE_MBR;
            // The partition starts one track in. With 512-byte sectors and 63 sectors per track
            // that is 32256 bytes, and the length is whatever remains of driveTotalSize.
            driveLayoutInfo.PartitionEntry[0].StartingOffset = (long)mediaInfo.bytesPerSector * mediaInfo.sectorsPerTrack;
            driveLayoutInfo.PartitionEntry[0].PartitionLength = mediaInfo.driveTotalSize - driveLayoutInfo.PartitionEntry[0].StartingOffset;
            driveLayoutInfo.PartitionEntry[0].PartitionNumber = 1;
            driveLayoutInfo.PartitionEntry[0].RewritePartition = true;
            // HiddenSectors is the same one-track gap counted in sectors (63 in that example), so
            // it stays consistent with StartingOffset.
            driveLayoutInfo.PartitionEntry[0].PartitionInformationLayout.Mbr.HiddenSectors = (int)(mediaInfo.sectorsPerTrack);
            driveLayoutInfo.PartitionEntry[0].PartitionInformationLayout.Mbr.PartitionType = 0x0C; // FAT32 (LBA)

            uint nBytesReturned;
            uint IOCTL_DISK_SET_DRIVE_LAYOUT_EX = 0x0007C054;
            IntPtr unmanagedMemoryPointer = Marshal.AllocHGlobal(Marshal.SizeOf(driveLayoutInfo));
            // fDeleteOld is false because the block was just allocated and holds nothing to
            // release.
            Marshal.StructureToPtr(driveLayoutInfo, unmanagedMemoryPointer, false);

            bool bResult = NativeMethods.DeviceIoControl(driveHandle, IOCTL_DISK_SET_DRIVE_LAYOUT_EX, unmanagedMemoryPointer, (uint)Marshal.SizeOf(driveLayoutInfo), IntPtr.Zero, 0, out nBytesReturned, IntPtr.Zero);
            if (!bResult)
            {
                // The unmanaged block is freed on both the failure and the success path.
                Marshal.FreeHGlobal(unmanagedMemoryPointer);
                return false;
            }

            Marshal.FreeHGlobal(unmanagedMemoryPointer);
            return true;
        }

        /// <summary>
        /// Formats the specified volume.
        /// </summary>
        /// <param name="driveLetter">The volume letter.</param>
        /// <param name="clusterSize">Desired cluster size.</param>
        /// <param name="volumeLabel">Volume label to apply.</param>
        /// <returns>True.</returns>
        public static bool FormatPartition(string driveLetter, uint clusterSize, string volumeLabel = "HP_TOOLS")
        {
            try
            {
                // formatCallback receives every progress and status event FormatEx reports during
                // this call.
                NativeMethods.PFMIFSCALLBACK callback = new NativeMethods.PFMIFSCALLBACK(formatCallback);
                // FormatEx gets the drive letter, the removable-media flag, "FAT32", the label and
                // clusterSize. The method returns true whenever FormatEx returns, so failure shows
                // up only as an exception.
                NativeMethods.FormatEx(driveLetter, NativeMethods.FMIFS_MEDIA_FLAG.RemovableMedia, "FAT32", volumeLabel, true, clusterSize, callback);
            }
            catch (Exception ex)
            {
                // Rethrows with the original stack trace, so the try adds no handling of its own.
                throw;
            }
            return true;
        }

        /// <summary>
        /// Callback method for FormatEx.
        /// </summary>
        /// <param name="callbackCommand"></param>
        /// <param name="actionCommand"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        private static byte formatCallback(NativeMethods.CALLBACKCOMMAND callbackCommand, uint actionCommand, ref int action)
        {

            // Every command prints to the console. CLUSTERSIZETOOSMALL, FSNOTSUPPORTED and a DONE
            // whose action has a zero low byte throw instead of returning.
            switch (callbackCommand)
            {
                case NativeMethods.CALLBACKCOMMAND.PROGRESS:
                    Console.WriteLine("Current Formatting Progress: {0}%", action);
                    break;
                case NativeMethods.CALLBACKCOMMAND.DONEWITHSTRUCTURE:
                    Console.WriteLine("Done Formatting Structure");

                    break;
                case NativeMethods.CALLBACKCOMMAND.CLUSTERSIZETOOSMALL:
                    Console.WriteLine("\n\nError: Cluster size too small. Ensure USB key is greater than 1GB in size, or if you have specified a custom cluster size, that it is a supported size.");
                    throw new Exception("Cluster size too small for formatting."); 
                case NativeMethods.CALLBACKCOMMAND.DONE:
                    // For DONE, action carries the result: a zero low byte means failure, and
                    // anything else means success.
                    if ((byte)action == 0)
                    {
                        throw new Exception("Formatting failed.");
                    }
                    Console.WriteLine("Formatting complete.");
                    break;
                case NativeMethods.CALLBACKCOMMAND.STRUCTUREPROGRESS:
                    // 100 / 5 = 20, so step 1 prints 20% and the fifth step prints 100%.
                    int percentPerStep = 100 / maxFat32Steps;
                    Console.WriteLine("Current Formatting Progress: {0}%", percentPerStep * (++stepNumber));
                    break;
                case NativeMethods.CALLBACKCOMMAND.FSNOTSUPPORTED:
                    Console.WriteLine("\n\nError: File system not supported on USB Key. Please contact support.");
                    throw new Exception("Target file system for USB Key is not supported.");
                default:
                    break;
            }
            // Returns 1 for every command that does not throw.
            return 1;
        }

        public static SafeFileHandle GetHandle(string path, bool lockHandle)
        {
            // Opens an existing path only, for read and write, while letting other handles read
            // and write too. The path can be a volume or a PHYSICALDRIVE path from GetDrivePath.
            SafeFileHandle handle = NativeMethods.CreateFile(path, NativeMethods.EFileAccess.GenericRead | NativeMethods.EFileAccess.GenericWrite,
                   NativeMethods.EFileShare.ReadWrite, IntPtr.Zero, NativeMethods.ECreationDisposition.OpenExisting, 0, IntPtr.Zero);
            // Check whether we got a valid handle or not
            if (handle.IsInvalid)
            {
                // Any failure to open, not only missing rights, produces this administrator
                // message.
                throw new Exception("Could not execute required command. Program must be run as an administrator. \nPlease log in using an administrator account or launch program using Administrator access then try again.");
            }            
            
            if (lockHandle)
            {
				// DangerousGetHandle returns the raw value without adding a reference, so the
				// caller must keep the returned SafeFileHandle alive and undisposed while other
				// methods here use that IntPtr.
				if (!(lockDrive(handle.DangerousGetHandle())))
                    throw new Exception("Could not get exclusive access to the USB Key. Please ensure USB key is plugged in, working, and is not being accessed by another program.");
            }
            // The caller owns the handle, and closing it also ends any lock taken above.
            return handle;
        }

        internal static bool ClearMBR(IntPtr driveHandle, MediaInfo mediaInfo)
        {
            // 512 zero bytes go to byte 0 through write_data. With 512-byte sectors this blanks
            // sector 0, partition table and signature included; with larger sectors only the first
            // 512 bytes change.
            Byte[] pData = new Byte[512];

            if (write_data(driveHandle, mediaInfo, 0, pData, 0) == -1)
            {
                return false;
            }
            return true;
        }

        internal static bool WritePhysicalBootData(IntPtr driveHandle, MediaInfo mediaInfo)
        {
            // Writes land at standard MBR offsets: 450 (0x1C2) is the type byte of the first
            // partition entry, 446 (0x1BE) the start of that entry, and 0x1FE the boot signature.
            // Each write reads and rewrites sector 0 separately, so wherever arrays overlap the
            // later write decides the final bytes, and the order must be kept.
            if (write_data_non_destructive(driveHandle, mediaInfo, 450, Fat32Constants.Fat32_LBA_0x1C2, 0) == -1)
            {
                throw new Exception("Could not write data to USB key. Please ensure USB key is plugged in, working, and is not being accessed by another program.");

            }

            if (write_data_non_destructive(driveHandle, mediaInfo, 446, Fat32Constants.Fat32_Bootable_1BE, 0) == -1)
            {
                throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
            }

            // The boot-code arrays at 0 and 224 are written after the partition-entry bytes, and
            // any part of them that overlaps those bytes replaces them.
            if (write_data(driveHandle, mediaInfo, 0, Fat32Constants.Win95_MBR_0x00, 0) == -1)
            {
                throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
            }

            if (write_data(driveHandle, mediaInfo, 224, Fat32Constants.Win95_MBR_0x0e0, 0) == -1)
            {
                throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
            }

            // 0x1FE is the last two bytes of a 512-byte sector and is written last.
            if (write_data(driveHandle, mediaInfo, 0x1FE, Fat32Constants.Fat32_Signature_1FE, 0) == -1)
            {
                throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
            }
            return true;
        }

        /// <summary>
        /// Offsets are relative to the start of whatever the handle opens. The boot-sector fields
        /// are written once at that start and then again shifted by Fat32_BackupBootSector_0x0c00
        /// for the backup copy.
        /// </summary>
        internal static bool WriteLogicalBootData(IntPtr driveHandle, MediaInfo mediaInfo, DosType dosType)
        {
            if (write_data(driveHandle, mediaInfo, 0x0, Fat32Constants.Fat32_0x0, 0) == -1)
            {
                throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
            }

            // 0x47 is the volume-label field of a FAT32 boot sector.
            if (write_data(driveHandle, mediaInfo, 0x47, Fat32Constants.Label_at_0x47, 0) == -1)
            {
                throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
            }

			// Only FreeDOS takes this branch; MSDos and None both use the MSDos arrays.
			if (dosType == DosType.FreeDOS)
			{
	            if (write_data(driveHandle, mediaInfo, 0x52, Fat32Constants.Fat32_FreeDos_0x52, 0) == -1)
				{
                    throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
				}

	            // 0x3f0 is 1008, which falls in the volume's second sector when sectors are 512
	            // bytes, so this write reads and rewrites sector 1 rather than sector 0.
	            if (write_data(driveHandle, mediaInfo, 0x3f0, Fat32Constants.Fat32_FreeDos_0x3f0, 0) == -1)
				{
                    throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
				}
			}
			else
			{
	            if (write_data(driveHandle, mediaInfo, 0x52, Fat32Constants.Fat32_MSDos_0x52, 0) == -1)
				{
                    throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
				}

		        if (write_data(driveHandle, mediaInfo, 0x3f0, Fat32Constants.Fat32_MSDos_0x3f0, 0) == -1)
				{
                    throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
				}
			}
            // Written after the DOS-specific arrays; as a read-modify-write it replaces any
            // earlier bytes it overlaps.
            if (write_data(driveHandle, mediaInfo, 0x40, Fat32Constants.Fat32_Activate_0x40, 0) == -1)
            {
                throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
            }

            // The second half repeats the same five writes with the offset argument set, so the
            // primary and backup boot sectors end up identical; any change above must be mirrored
            // here.
            if (write_data(driveHandle, mediaInfo, 0x0, Fat32Constants.Fat32_0x0, Fat32Constants.Fat32_BackupBootSector_0x0c00) == -1)
            {
                throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
            }

            if (write_data(driveHandle, mediaInfo, 0x47, Fat32Constants.Label_at_0x47, Fat32Constants.Fat32_BackupBootSector_0x0c00) == -1)
            {
                throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
            }

			if (dosType == DosType.FreeDOS)
			{
		        if (write_data(driveHandle, mediaInfo, 0x52, Fat32Constants.Fat32_FreeDos_0x52, Fat32Constants.Fat32_BackupBootSector_0x0c00) == -1)
				{
                    throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
				}

		        if (write_data(driveHandle, mediaInfo, 0x3f0, Fat32Constants.Fat32_FreeDos_0x3f0, Fat32Constants.Fat32_BackupBootSector_0x0c00) == -1)
				{
                    throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
				}
			}
			else
			{
	            if (write_data(driveHandle, mediaInfo, 0x52, Fat32Constants.Fat32_MSDos_0x52, Fat32Constants.Fat32_BackupBootSector_0x0c00) == -1)
				{
                    throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
				}

	            if (write_data(driveHandle, mediaInfo, 0x3f0, Fat32Constants.Fat32_MSDos_0x3f0, Fat32Constants.Fat32_BackupBootSector_0x0c00) == -1)
				{
                    throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
				}
			}
            if (write_data(driveHandle, mediaInfo, 0x40, Fat32Constants.Fat32_Activate_0x40, Fat32Constants.Fat32_BackupBootSector_0x0c00) == -1)
            {
                throw new Exception("Could not write partition information to USB key.  Please ensure USB key is plugged in, working, and is not being accessed by another program.");                
            }
            // Reached only after all ten writes succeed; every failure has already thrown, so the
            // method never returns false.
            return true;
        }
    }
}
