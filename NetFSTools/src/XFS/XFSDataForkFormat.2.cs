/*
 * Byte codes 0 to 5 in declaration order, DEV being 0 and RMAP 5, so reordering the members
 * changes how each stored byte maps.
 */
namespace NetFSTools.XFS
{
    public enum XFSDataForkFormat : byte
    {
        XFS_DINODE_FMT_DEV,
        XFS_DINODE_FMT_LOCAL,
        XFS_DINODE_FMT_EXTENTS,
        XFS_DINODE_FMT_BTREE,
        XFS_DINODE_FMT_UUID,
        XFS_DINODE_FMT_RMAP,
    }
}
