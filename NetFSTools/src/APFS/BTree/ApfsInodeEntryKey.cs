using Common;
using NetFSTools.APFS.DataStructures.Native;

namespace NetFSTools.APFS.BTree;

/// <summary>
/// The key of an inode record: the header alone.
/// </summary>
internal class ApfsInodeEntryKey : ApfsFsTreeKey<APFS_INode>
{
    public ApfsInodeEntryKey(ulong inode) : base((inode & OBJ_ID_MASK) | ApfsNodeEntryKeyType.INODE_3)
    {
    }

    private ApfsInodeEntryKey(Segment s) : base(ReadHeader(s))
    {
    }

    public override IApfsBTreeKey<APFS_INode> Parse(Segment s) => s == null ? null : new ApfsInodeEntryKey(s);
}
