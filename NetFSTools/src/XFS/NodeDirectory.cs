/*
 * Directory chosen for more than four extents; enumeration comes unchanged from the extent-based
 * base class.
 */
using NetFSTools.XFS.FileSystem;
using NetFSTools.XFS.INode;
using NetFSTools.XFS.INode.Directory;

namespace NetFSTools.XFS
{
    public class NodeDirectory : XFSEntryExtentDirectory
    {
        public NodeDirectory(XFSInode inode, XFSFileSystem fileSystem) : base(inode, fileSystem)
        {
        }
    }
}
