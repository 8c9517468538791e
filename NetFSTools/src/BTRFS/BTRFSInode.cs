namespace NetFSTools.BTRFS
{
    /// <summary>
    /// An inode number in the tree of one root (subvolume), with its directory entry's file type.
    /// </summary>
    internal class BTRFSInode
    {
        public BTRFSRoot Root { get; }
        public ulong Ino { get; }
        public byte FileType { get; }

        public BTRFSInode(BTRFSRoot root, ulong ino, byte fileType)
        {
            Root = root;
            Ino = ino;
            FileType = fileType;
        }
    }
}
