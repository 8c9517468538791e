/*
 * Base for file and directory views, holding the inode and its cluster space for buffer pools.
 */
using NetFSTools.XFS.INode;

namespace NetFSTools.XFS
{
    public class XFSEntry
    {
        protected readonly XFSClusterSpace __XFSSpace;
        protected XFSInode Inode { get; }

        public XFSEntry(XFSInode inode)
        {
            Inode = inode;
            __XFSSpace = Inode.XFSSpace;
        }
    }
}
