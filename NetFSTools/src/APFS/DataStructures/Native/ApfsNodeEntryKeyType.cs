/*
 * Key type tags for APFS B-tree entries; each is a 64-bit value with only its top four bits set.
 */
using System;

namespace NetFSTools.APFS.DataStructures.Native;

internal static class ApfsNodeEntryKeyType
{
    /// <summary>
    /// A tag's high hex digit is its type number, so INODE_3 | 0x1234 gives 0x3000000000001234, and
    /// shifting that right by 60 returns 3, which leaves 60 bits for the id.
    /// </summary>
    internal const UInt64 OMAP_0 =         0UL;
    internal const UInt64 SNAPSHOT_1 =     0x1000000000000000UL;
    internal const UInt64 BLOCK_MAP_2 =    0x2000000000000000UL;
    internal const UInt64 INODE_3 =        0x3000000000000000UL;
    internal const UInt64 ATTRIBUTE_4 =    0x4000000000000000UL;
    internal const UInt64 HARDLINK_5 =     0x5000000000000000UL;
    internal const UInt64 REF_COUNT_6 =    0x6000000000000000UL;
    internal const UInt64 UNKNOWN_7 =      0x7000000000000000UL;
    internal const UInt64 EXTENT_8 =       0x8000000000000000UL;
    internal const UInt64 NAME_9 =         0x9000000000000000UL;
    internal const UInt64 UNKNOWN_A =      0xA000000000000000UL;
    internal const UInt64 SNAPSHOT_B =     0xB000000000000000UL;
    internal const UInt64 HARDLINK_C =     0xC000000000000000UL;
}
