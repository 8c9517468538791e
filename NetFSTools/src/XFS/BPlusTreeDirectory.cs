/*
 * Directory for B+tree-format data forks; it inherits the extent-based entry enumeration
 * unchanged.
 */
using NetFSTools.XFS.FileSystem;
using NetFSTools.XFS.INode;
using NetFSTools.XFS.INode.Directory;

namespace NetFSTools.XFS
{
    public class BPlusTreeDirectory : XFSEntryExtentDirectory
    {
        public BPlusTreeDirectory(XFSInode inode, XFSFileSystem fileSystem) : base(inode, fileSystem)
        {
        }
    }
}
