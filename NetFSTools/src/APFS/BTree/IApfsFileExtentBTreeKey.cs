/*
 * An APFS B-tree key whose values are file extents, adding the extent's logical address.
 */
using Common;
using NetFSTools.APFS.DataStructures;

namespace NetFSTools.APFS.BTree;

internal interface IApfsFileExtentBTreeKey : IApfsBTreeKey<APFS_ExtentFileValue>
{
    public ulong LogicalAddress { get; }
}
