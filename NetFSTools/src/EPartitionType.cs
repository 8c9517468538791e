/*
 * Lists partition kinds by file system, plus extended and LVM entries.
 */
using Common;

namespace NetFSTools
{
    public enum EPartitionType
    {
        /// <summary>
        /// Values are implicit from zero, so inserting a member renumbers all later ones.
        /// </summary>
        NTFSPartition,
        FAT12Partition,
        FAT16Partition,
        FAT32Partition,
        UnkPartition,
        ExtendedPartition,
        Ext2Partition,
        Ext3Partition,
        Ext4Partition,
        HfsPartition,
        HfsPlusPartition,
        HfsxPartition,
        ApfsPartition,
        ExFATPartition,
        XFSPartition,
        BTRFSPartition,
        LVMPartition,
    }
}
