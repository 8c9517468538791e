/*
 * Directory whose data spans a few extents; it keeps the inherited extent-based entry enumeration.
 */
using NetFSTools.XFS.FileSystem;
using NetFSTools.XFS.INode;
using NetFSTools.XFS.INode.Directory;

namespace NetFSTools.XFS
{
    public class LeafDirectory : XFSEntryExtentDirectory
    {
        public LeafDirectory(XFSInode inode, XFSFileSystem fileSystem) : base(inode, fileSystem)
        {
        }
    }
}
