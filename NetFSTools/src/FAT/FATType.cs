/*
 * Selects the FAT variant, which sets the width of allocation table entries.
 */
namespace NetFSTools.FAT;

public enum FATType
{
    FAT12,
    FAT16,
    FAT32
}
