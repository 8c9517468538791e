using System;
using System.Runtime.InteropServices;
using Common;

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
//    0x3E  SS  Start Code                 Operating System Boot Code

namespace NetFSTools
{
    public abstract class FATBootSectorValidator : FSStructureValidator
    {
        public override EStructureClass Class { get { return EStructureClass.PartitionFS; } }
        public override EStructureComplexity Complexity { get { return EStructureComplexity.Hard; } }
        // Note that this is not reenterant due to the way we're using __FATClusters
        public override EStructureValidationStatus Validate(Common.Segment data, FSScannerContext context, ref UInt32 tagValue)
        {
            // Verify tag to check whether data may even look like FAT boot sector
            UInt16 tag = (UInt16)Marshal.ReadInt16(data.Data, 0x1FE); // (510)
            // Requires the 0xAA55 marker at offset 510, so data must hold at least 512 bytes.
            if (tag != 0xAA55)
            {
                return EStructureValidationStatus.Invalid;
            } //-- if
            // The number of FATs MUST NOT be zero.
            byte numFats = Marshal.ReadByte(data.Data, 0x10);
            if (numFats == 0)
            {
                return EStructureValidationStatus.Invalid;
            } //-- if
            UInt32 bytesPerSector = (UInt16)Marshal.ReadInt16(data.Data, 0x0b);
            byte sectorsPerCluster = Marshal.ReadByte(data.Data, 0x0D); // secPerClus
            // Rejects zero values before they are used as divisors, and clusters larger than 64
            // KiB; for example, 512 bytes per sector times 128 sectors per cluster is exactly
            // 0x10000 and passes.
            if ((bytesPerSector * sectorsPerCluster) > 0x10000 || bytesPerSector == 0 || sectorsPerCluster == 0)
            {
                return EStructureValidationStatus.Invalid;
            }
            // The root directory has 32 bytes per entry, rounded up to whole sectors: 512 entries
            // with 512-byte sectors give 32 sectors.
            UInt32 rootDirSectors = (((((UInt32)(UInt16)Marshal.ReadInt16(data.Data, 0x11)) * 32) + (bytesPerSector - 1)) / bytesPerSector);
            UInt32 reservedSectors = (UInt16)Marshal.ReadInt16(data.Data, 0x0E);
            UInt32 totalSectors16 = (UInt16)Marshal.ReadInt16(data.Data, 0x13); // TotSec16
            UInt32 fatSize16 = (UInt16)Marshal.ReadInt16(data.Data, 0x16);
            UInt32 sizeBigFatSize;
            // A 16-bit FAT size of zero means the 32-bit size at offset 0x24 applies instead.
            if (fatSize16 != 0)
            {
                sizeBigFatSize = fatSize16;
            }
            else
            {
                sizeBigFatSize = (UInt32)Marshal.ReadInt32(data.Data, 0x24);
            }
            UInt32 sizeOfVolumeInSectors; // TotSec32
            // A 16-bit total of zero means the 32-bit total at offset 0x20 applies instead.
            if (totalSectors16 != 0)
            {
                sizeOfVolumeInSectors = totalSectors16;
            }
            else
            {
                sizeOfVolumeInSectors = (UInt32)Marshal.ReadInt32(data.Data, 0x20);
            }
            // Unsigned arithmetic: if reserved plus FAT sectors exceed the volume size, the result
            // wraps around to a huge value instead of going negative.
            UInt32 dataSectors = sizeOfVolumeInSectors - (reservedSectors + (numFats * sizeBigFatSize) + rootDirSectors);
            __FATClusters = dataSectors / sectorsPerCluster;
            return EStructureValidationStatus.LooksLike;
        } //-- Validate
        protected bool CheckBootSignature(Common.Segment segment)
        {
            // 0x42 is where the extended boot signature sits in the FAT32 layout, and 0x26 is
            // where it sits in the FAT12/16 layout; either one is accepted.
            return Marshal.ReadByte(segment.Data, 0x42) == 0x29 ||
                   Marshal.ReadByte(segment.Data, 0x26) == 0x29;
        } //-- CheckBootSignature
        // The number of FAT clusters, calculated within Validate
        protected uint __FATClusters;
    } //-- FATBootSectorValidator
}
