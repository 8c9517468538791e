using NetFSTools.BTRFS.DataStructures;
using NetFSTools.BTRFS.Tree;

namespace NetFSTools.BTRFS
{
    /// <summary>
    /// One tree: the root tree, the chunk tree or a file tree (subvolume), read from its root node.
    /// </summary>
    internal class BTRFSRoot
    {
        public ulong ObjectId { get; }
        public BTRFSKey Key { get; }
        public ulong RootDirId { get; }
        public ExtentBuffer Node { get; }

        public BTRFSRoot(ulong objectId, ExtentBuffer node, BTRFSKey key, ulong rootDirId)
        {
            ObjectId = objectId;
            Node = node;
            Key = key;
            RootDirId = rootDirId;
        }

        /// <summary>
        /// True if the tree holds <paramref name="key"/>; else the path's leaf slot is that of the
        /// first key above it.
        /// </summary>
        public bool SearchKey(BTRFSKey key, BTRFSPath path)
        {
            return path.Search(Node, key);
        }

        /// <summary>
        /// Puts the path on the first item of <paramref name="range"/>. False if the tree has none.
        /// </summary>
        public bool SearchKeysStart(BTRFSKeyRange range, BTRFSPath path)
        {
            path.Search(Node, range.First);
            if (path.Slots[0] >= path.Nodes[0].Header.Nritems && !path.NextLeaf())
                return false;
            return range.Contains(path.GetKey(0));
        }
    }
}
