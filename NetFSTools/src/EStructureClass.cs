/*
 * Numbers the structure families from 0 to 13, from partitions and FAT kinds through to LVM.
 */
namespace NetFSTools;

public enum EStructureClass
{
    PartitionFS = 0,
    FAT12 = 1,
    FAT16 = 2,
    FAT32 = 3,
    FATCommon = 4,
    NTFS = 5,
    FileSignature = 6,
    Ext = 7,
    Hfs = 8,
    ExFAT = 9,
    Apfs = 10,
    XFS = 11,
    BTRFS = 12,
    LVM = 13
}
