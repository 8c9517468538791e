/*
 * Packed B-tree node header: a block header, flags, level and entry count, then four NLoc regions
 * for table space, free space and the two free lists.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native.BTree;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct APFS_BTreeHeader
{
    internal APFS_BlockHeader BlockHeader;
    internal ushort Flags;
    internal ushort Level;
    internal uint EntriesCount;
    internal NLoc TableSpace;
    internal NLoc FreeSpace;
    internal NLoc KeyFreeList;
    internal NLoc ValFreeList;
}
