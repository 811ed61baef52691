/*
 * Declares the Win32 surface used for raw USB key work: kernel32 calls that open a device, send
 * IOCTLs, seek, read, write and close, plus FormatEx from fmifs. The structs mirror native IOCTL
 * output byte for byte, so their field offsets and sizes must not change. DeviceIoControl takes
 * bare IntPtr buffers, so these structs have to be marshaled into and out of unmanaged memory
 * around the call. CreateFile returns a SafeFileHandle while the other calls take IntPtr, so
 * callers pass its raw value and must keep the SafeFileHandle open until those calls end. Enums
 * declare only the values the program uses.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace PRIDABEX
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Flags, so GenericRead | GenericWrite combine to 0xC0000000 for a read-write open.
        /// </summary>
        [Flags]
        public enum EFileAccess : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000
        }

        [Flags]
        public enum EFileShare : uint
        {
            /// <summary>
            /// FILE_SHARE_READ (1) | FILE_SHARE_WRITE (2), letting other handles to the same device
            /// stay open.
            /// </summary>
            ReadWrite = 0x00000003
        }

        public enum ECreationDisposition : uint
        {
            /// <summary>
            /// Fails on a path that does not exist instead of creating it.
            /// </summary>
            OpenExisting = 3
        }

        public enum EMoveMethod : uint
        {
            /// <summary>
            /// The distance given to SetFilePointerEx is then an absolute byte offset from the
            /// start.
            /// </summary>
            Begin = 0
        }

        public enum PARTITION_STYLE : int
        {
            PARTITION_STYLE_MBR = 0
        }

        // The MEDIA_TYPE values of winioctl.h
        public enum FMIFS_MEDIA_FLAG : int
        {
            RemovableMedia = 11
        }

        /// <summary>
        /// A command code that is not listed still reaches the callback, as an unnamed value,
        /// because a C# enum holds any int.
        /// </summary>
        public enum CALLBACKCOMMAND : int
        {
            PROGRESS = 0,
            DONEWITHSTRUCTURE = 1,
            FSNOTSUPPORTED = 7,
            DONE = 11,
            STRUCTUREPROGRESS = 15,
            CLUSTERSIZETOOSMALL = 16
        }

        /// <summary>
        /// Sequential layout gives Cylinders at 0, MediaType at 8, then the three uints at 12, 16
        /// and 20, for 24 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DISK_GEOMETRY
        {
            public long Cylinders;
            public FMIFS_MEDIA_FLAG MediaType;
            public uint TracksPerCylinder;
            public uint SectorsPerTrack;
            public uint BytesPerSector;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DISK_GEOMETRY_EX
        {
            public DISK_GEOMETRY Geometry;
            /// <summary>
            /// Whole disk size in bytes, at offset 24, right after the 24-byte geometry.
            /// </summary>
            public long DiskSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DRIVE_LAYOUT_INFORMATION_MBR
        {
            public int Signature;
        }

        // Union of the MBR and GPT layouts, sized for its GPT case
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        public struct DRIVE_LAYOUT_INFORMATION_UNION
        {
            [FieldOffset(0)]
            public DRIVE_LAYOUT_INFORMATION_MBR Mbr;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DRIVE_LAYOUT_INFORMATION_EX
        {
            /// <summary>
            /// Layout: style at 0, count at 4, the 40-byte union at 8, then four 144-byte entries
            /// at 48, for 48 + 576 = 624 bytes.
            /// </summary>
            public PARTITION_STYLE PartitionStyle;
            public int PartitionCount;
            public DRIVE_LAYOUT_INFORMATION_UNION DriveLayoutInformation;
            /// <summary>
            /// Exactly four entries, the four primary slots of an MBR.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public PARTITION_INFORMATION_EX[] PartitionEntry;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct PARTITION_INFORMATION_MBR
        {
            [FieldOffset(0)]
            public byte PartitionType;
            [FieldOffset(1)]
            [MarshalAs(UnmanagedType.U1)]
            public bool BootIndicator;
            [FieldOffset(4)]
            public int HiddenSectors;
        }

        // Union of the MBR and GPT partition information, sized for its GPT case
        [StructLayout(LayoutKind.Explicit, Size = 112)]
        public struct PARTITION_INFORMATION_UNION
        {
            [FieldOffset(0)]
            public PARTITION_INFORMATION_MBR Mbr;
        }

        /// <summary>
        /// Explicit offsets set the padding by hand, such as the 4 bytes after PartitionStyle that
        /// align StartingOffset to 8.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 144)]
        public struct PARTITION_INFORMATION_EX
        {
            [FieldOffset(0)]
            public PARTITION_STYLE PartitionStyle;
            [FieldOffset(8)]
            public long StartingOffset;
            [FieldOffset(16)]
            public long PartitionLength;
            [FieldOffset(24)]
            public int PartitionNumber;
            [FieldOffset(28)]
            [MarshalAs(UnmanagedType.U1)]
            public bool RewritePartition;
            /// <summary>
            /// The union starts at 32, so 32 + 112 = 144 bytes, the struct's Size.
            /// </summary>
            [FieldOffset(32)]
            public PARTITION_INFORMATION_UNION PartitionInformationLayout;
        }

        /// <summary>
        /// The byte return goes back to native code as is, with none of the 4-byte BOOL conversion
        /// a bool return would get.
        /// </summary>
        public delegate byte PFMIFSCALLBACK(CALLBACKCOMMAND callBackCommand, uint subActionCommand, ref int action);

        /// <summary>
        /// CharSet.Unicode binds CreateFileW. A failed open gives a handle whose IsInvalid is true,
        /// and SetLastError lets Marshal.GetLastWin32Error report why.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafeFileHandle CreateFile(string lpFileName, EFileAccess dwDesiredAccess, EFileShare dwShareMode,
            IntPtr lpSecurityAttributes, ECreationDisposition dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize,
            IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// IntPtr.Zero for lpNewFilePointer skips getting the new position back.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetFilePointerEx(IntPtr hFile, long liDistanceToMove, IntPtr lpNewFilePointer, EMoveMethod dwMoveMethod);

        /// <summary>
        /// [Out] copies the bytes read back into the managed array.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ReadFile(IntPtr hFile, [Out] byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

        /// <summary>
        /// Takes a raw handle; a SafeFileHandle closes its own handle when disposed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Returns nothing and sets no last error, so the outcome is seen only through the callback
        /// codes.
        /// </summary>
        [DllImport("fmifs.dll", CharSet = CharSet.Unicode)]
        public static extern void FormatEx(string DriveRoot, FMIFS_MEDIA_FLAG MediaFlag, string Format, string Label,
            [MarshalAs(UnmanagedType.U1)] bool QuickFormat, uint ClusterSize, PFMIFSCALLBACK Callback);
    }
}
