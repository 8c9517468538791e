/*
 * Mirrors the NTFS boot sector field for field. Pack = 1 leaves no padding, so each field's offset
 * is the sum of the sizes before it. The byte[] fields stop the struct from being blittable, so it
 * must be filled by marshaling rather than a pointer cast.
 */
using System;
using System.Runtime.InteropServices;

namespace NetFSTools.NTFS
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct NTFS_BOOT_SECTOR
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0x03)]
        public byte[] jump_code;
        public UInt64 oem_id;

        public BIOS_PARAMETER_BLOCK bpb;
        public UInt32 unused;

        public UInt64 number_of_sectors;
        public UInt64 mft_lcn;
        public UInt64 mftmirr_lcn;

        /// <summary>
        /// This field is signed as NTFS requires: a negative value v means a record of 2^-v bytes,
        /// so -10 gives 1024.
        /// </summary>
        public SByte clusters_per_mft_record;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0x03)]
        public Byte[] reserved0;

        public SByte clusters_per_index_record;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0x03)]
        public byte[] reserved1;
        public UInt64 volume_serial_number;

        public uint checksum;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0x1AA)]
        public byte[] bootstrap;

        public UInt16 end_of_sector_marker;
    }
}
