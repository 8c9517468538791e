/*
 * Keeps one inode's number, raw inode record, name and size on disk together in memory.
 */
using NetFSTools.APFS.DataStructures.Native;

namespace NetFSTools.APFS.DataStructures;

internal struct ApfsInode
{
    internal ulong Inode;
    internal APFS_INode InodeStruct;
    internal string Name;
    internal ulong SizeOnDisk;
}
