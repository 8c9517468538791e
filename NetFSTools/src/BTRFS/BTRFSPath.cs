using Common;
using NetFSTools.BTRFS.DataStructures;
using NetFSTools.BTRFS.Tree;

namespace NetFSTools.BTRFS
{
    /// <summary>
    /// A position in a tree: the node and slot at each level from the leaf (0) up to the root.
    /// </summary>
    internal class BTRFSPath
    {
        public ExtentBuffer[] Nodes { get; } = new ExtentBuffer[BTRFSConstants.BTRFS_MAX_LEVEL];
        public int[] Slots { get; } = new int[BTRFSConstants.BTRFS_MAX_LEVEL];

        public static BTRFSPath Create()
        {
            return new BTRFSPath();
        }

        /// <summary>
        /// The key of the item at the path's slot in the leaf (level 0).
        /// </summary>
        public BTRFSKey GetKey(int level)
        {
            return BTRFSHelper.GetItemKey(Nodes[level].Data, Slots[level]);
        }

        public BTRFSItem GetItem(int level)
        {
            return BTRFSHelper.GetBTRFSItem(Nodes[level].Data, Slots[level]);
        }

        public T GetStructure<T>(int level, Func<Segment, T> factory)
        {
            return BTRFSHelper.GetStructureByItemPtr(Nodes[level].Data, Slots[level], factory);
        }

        /// <summary>
        /// Walks down from <paramref name="node"/> to the leaf where <paramref name="key"/> is or would
        /// be: the slot is that of the key, or of the first key above it. True if the key is there.
        /// </summary>
        internal bool Search(ExtentBuffer node, BTRFSKey key)
        {
            Array.Clear(Nodes, 0, Nodes.Length);
            Array.Clear(Slots, 0, Slots.Length);
            while (true)
            {
                int level = node.Header.Level;
                int count = (int)node.Header.Nritems;
                Nodes[level] = node;
                // The first slot whose key is above the key searched for.
                int low = 0, high = count;
                while (low < high)
                {
                    int middle = (low + high) / 2;
                    BTRFSKey middleKey = level == 0 ? BTRFSHelper.GetItemKey(node.Data, middle) : node.GetNodeKey(middle);
                    if (middleKey.CompareTo(key) <= 0)
                        low = middle + 1;
                    else
                        high = middle;
                }
                if (level == 0)
                {
                    bool found = low > 0 && BTRFSHelper.GetItemKey(node.Data, low - 1).CompareTo(key) == 0;
                    Slots[0] = found ? low - 1 : low;
                    return found;
                }
                // A node's key pointer covers the keys from its key up to the next pointer's key.
                Slots[level] = Math.Max(low - 1, 0);
                node = node.ReadChild(Slots[level]);
            }
        }

        /// <summary>
        /// Moves to the first item of the next leaf. False if the leaf is the tree's last.
        /// </summary>
        public bool NextLeaf()
        {
            int level = 1;
            while (level < BTRFSConstants.BTRFS_MAX_LEVEL && Nodes[level] != null && Slots[level] + 1 >= Nodes[level].Header.Nritems)
                level++;
            if (level == BTRFSConstants.BTRFS_MAX_LEVEL || Nodes[level] == null)
                return false;
            Slots[level]++;
            for (; level > 0; level--)
            {
                Nodes[level - 1] = Nodes[level].ReadChild(Slots[level]);
                Slots[level - 1] = 0;
            }
            return Nodes[0].Header.Nritems > 0 || NextLeaf();
        }

        /// <summary>
        /// Moves to the next item: 0 if it lies in <paramref name="range"/>, 1 if the keys of the
        /// range are over.
        /// </summary>
        public int SearchKeysNext(BTRFSKeyRange range)
        {
            Slots[0]++;
            if (Slots[0] >= Nodes[0].Header.Nritems && !NextLeaf())
                return 1;
            return range.Contains(GetKey(0)) ? 0 : 1;
        }
    }
}
