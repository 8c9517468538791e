using System;
using System.Runtime.InteropServices;

// Based on our samples.
//
// FAT resides in a partition and (almost) always is located at the following offset in the partition.
// Offset | N | Hex description
//    0x00  3  EB 3C 90                    Jump to boot routine
//    0x03  8  4D 53 44 4F 53 35 2E 30     OEM ID
//    0x0B 11  BIOS parameter block
//    0x0B  2  00 02 (512) Across reads    Bytes per sector
//    0x0D  1  08          Multiple of 2   Sectors per cluster
//    0x0E  2  31 1C       len(reserved)   Reserved sectors before 1st FAT
//    0x10  1  02          Num FAT         Number of FATs
//    0x11  2  00 02       len(fixed_root) Max number of entries in fixed root
//    0x13  2  79 F9 (63865)               Total logical sectors
//    0x15  1  F8          Media descript Media descriptor
//    0x16  2  20 00       len(FAT)        Sectors per FAT
//    0x18  2  80 00 (128)                 Sectors per track
//    0x1A  2  02 00 (2)                   Number of heads in storage device
//    0x1C  4  00 00 00 00 (0)             Count of hidden sectors preceding the partition
// ------------
//    0x20  4  00 00 00 00 (0)             Logical sectors in this volume
//    •  For FAT12 and FAT16 styles, the next offset starts the extended BPB:
//    0x24  1  00                          Physical drive number (0x00 and 0x01 for floppy, 0x80 and 0x81 for hard drives)
//    0x25  2  80                          Reserved, typically set to 0x00 or 0x80 (making it consistent with physical drives)
//    0x26  1  29                          Extended boot signature (this is '29' if the next three fields are present)
//    0x27  4  44 09 0A FA                 Volume Serial Number
//    0x2B 11  4E 4F 20 4E 41 4D 45 20 20  Volume Label ("NO NAME")
//    0x36  8  46 41 54 31 32 20 20 20     File System Type ("FAT12", "FAT16", or "FAT")
//    0x3E SS  Start Code                  Operating System Boot Code

namespace NetFSTools
{
    /// <summary>
    /// Packed boot sector layouts for FAT, plus the cluster-count rules used to tell FAT12, FAT16
    /// and FAT32 apart.
    /// </summary>
    public static class FATStruc
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SCommonBootSector
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public char[] jump_code;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] oem_id;
            public BIOS_PARAMETER_BLOCK bpb;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 474)]
            public char[] boot_code;
            public UInt16 signature;
        } //-- SCommonBootSector

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Sfat16BootSector
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public char[] jump_code;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] oem_id;
            public BIOS_PARAMETER_BLOCK bpb;
            public Sfat16Ebpb ebpb;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 448)]
            public char[] boot_code;
            public UInt16 signature;
        } //-- Sfat16BootSector
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Sfat16Ebpb
        {

            public byte drive_number;
            public byte reserved_1;
            public byte boot_signature;
            public UInt32 volume_id;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
            public char[] volume_label;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] file_system_type;
        } //-- Sfat16Ebpb
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Sfat32BootSector
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public char[] jump_code;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] oem_id;
            public BIOS_PARAMETER_BLOCK bpb;
            public Sfat32Ebpb ebpb;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 420)]
            public char[] boot_code;
            public UInt16 signature;
        } //-- Sfat32BootSector
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Sfat32Ebpb
        {
            public UInt32 fat_size_in_sectors;
            public UInt16 extended_flags;
            public UInt16 version;
            public UInt32 root_cluster;
            public UInt16 fs_info_sector;
            public UInt16 boot_record_copy;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
            public char[] reserved0;
            public byte drive_number;
            public byte reserved1;
            public byte boot_signature;
            public UInt32 volume_id;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 11)]
            public char[] volume_label;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] file_system_type;
        } //-- Sfat32Ebpb
        /// <summary>
        /// Returns 0 for anything that fails a check, so callers treat 0 as "not FAT". Unlike
        /// FATBootSectorValidator, it also requires both size fields to be powers of two.
        /// </summary>
        static UInt32 __GetFatClusters(Common.Segment sector)
        {
            // Verify tag to check whether data may even look like FAT boot sector
            UInt16 tag = (UInt16)Marshal.ReadInt16(sector.Data, 0x1FE); // (510)
            if (tag != 0xAA55)
            {
                return 0;
            } //-- if
            // The number of FATs MUST NOT be zero.
            byte numFats = Marshal.ReadByte(sector.Data, 0x10);
            if (numFats == 0)
            {
                return 0;
            } //-- if
            UInt32 bytesPerSector = (UInt16)Marshal.ReadInt16(sector.Data, 0x0b);
            
            // A power-of-two test through bit masking; zero passes it, so the explicit zero check
            // further down is still needed.
            if ((bytesPerSector & (bytesPerSector - 1)) != 0)
            {
                return 0;
            }
            
            byte sectorsPerCluster = Marshal.ReadByte(sector.Data, 0x0D); // secPerClus
            if ((sectorsPerCluster & (sectorsPerCluster - 1)) != 0)
            {
                return 0;
            }
            
            if ((bytesPerSector * sectorsPerCluster) > 0x10000 || bytesPerSector == 0 || sectorsPerCluster == 0)
            {
                return 0;
            }
            UInt32 rootDirSectors = (((((UInt32)(UInt16)Marshal.ReadInt16(sector.Data, 0x11)) * 32) + (bytesPerSector - 1)) / bytesPerSector);
            UInt32 reservedSectors = (UInt16)Marshal.ReadInt16(sector.Data, 0x0E);
            UInt32 totalSectors16 = (UInt16)Marshal.ReadInt16(sector.Data, 0x13); // TotSec16
            UInt32 fatSize16 = (UInt16)Marshal.ReadInt16(sector.Data, 0x16);
            UInt32 sizeBigFatSize;
            if (fatSize16 != 0)
            {
                sizeBigFatSize = fatSize16;
            }
            else
            {
                sizeBigFatSize = (UInt32)Marshal.ReadInt32(sector.Data, 0x24);
            }
            UInt32 sizeOfVolumeInSectors; // TotSec32
            if (totalSectors16 != 0)
            {
                sizeOfVolumeInSectors = totalSectors16;
            }
            else
            {
                sizeOfVolumeInSectors = (UInt32)Marshal.ReadInt32(sector.Data, 0x20);
            }
            UInt32 dataSectors = sizeOfVolumeInSectors - (reservedSectors + (numFats * sizeBigFatSize) + rootDirSectors);
            return dataSectors / sectorsPerCluster;
        }//-- __GetFatClusters
        /// <summary>
        /// Only exactly 512-byte sectors are examined. fatType is written only when the method
        /// returns true; otherwise it keeps the caller's value.
        /// </summary>
        public static Boolean DetermineFatType(Common.Segment sector, ref FAT.FATType fatType)
        {
            if (sector.Size == 512)
            {
                UInt32 clusters = __GetFatClusters(sector);
                if (clusters == 0)
                {
                    return false;
                }
                // Below 4085 clusters means FAT12, with no signature check.
                if (clusters < 4085)
                {
                    fatType = FAT.FATType.FAT12;
                }
                else if (clusters >= 4085 && clusters < 0xFFF5 && Marshal.ReadByte(sector.Data, 0x26) == 0x29)
                {
                    fatType = FAT.FATType.FAT16;
                }
                else if (clusters >= 0xFFF5 && Marshal.ReadByte(sector.Data, 0x42) == 0x29)
                {
                    fatType = FAT.FATType.FAT32;
                }
                else
                {
                    return false;
                }
                return true;
            }
            else
            {
                return false;
            }
        }//-- DetermineFatType
        
    }//-- FATStruc class
}
