/*
 * Picks a directory reader for an inode and defines the enumeration contract that every reader
 * implements. Inline (local) data forks get the short-form reader, B+tree forks get the B+tree
 * reader, and other forks are classified by their extent count.
 */
using NetFSTools.XFS.FileSystem;
using NetFSTools.XFS.INode;
using NetFSTools.XFS.INode.Directory;

namespace NetFSTools.XFS
{
    public abstract class XFSEntryDirectory : XFSEntry
    {
        protected XFSEntryDirectory(XFSInode inode) : base(inode)
        {
        }

        public static XFSEntryDirectory Create(XFSInode inode, XFSFileSystem fileSystem)
        {
            switch (inode.Header.DataForkFormat)
            {
                case XFSDataForkFormat.XFS_DINODE_FMT_LOCAL:
                    return new XFSEntryShortDirectory(inode, fileSystem.Encoding);
                case XFSDataForkFormat.XFS_DINODE_FMT_BTREE:
                    return new BPlusTreeDirectory(inode, fileSystem);
            }

            int numBlocks = inode.Header.DataForkExtentCount;

            // Example: 1 extent gives a block directory and 5 or more a node directory, while 0
            // and 2 to 4 fall through to the leaf directory.
            switch (numBlocks)
            {
                case 1:
                    return new BlockDirectory(inode, fileSystem);
                case > 4:
                    return new NodeDirectory(inode, fileSystem);
            }

            return new LeafDirectory(inode, fileSystem);

        }

        public abstract IEnumerable<IXFSEntryDescriptor> EnumDirContents();
    }
}
