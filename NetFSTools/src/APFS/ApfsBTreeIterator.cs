/*
 * Walks a B-tree's entries in key order, starting from the first entry whose key is not below a
 * given key. The constructor descends from the root and records, for each level, the node and
 * entry index in __Nodes and __Indexes; level 0 is the leaf. Next advances the leaf index. When a
 * leaf is used up, it climbs the recorded path to fetch the following leaf. GetEntry reads the
 * current position.
 */
namespace NetFSTools.APFS;

using NetFSTools.APFS.BTree;
using NetFSTools.APFS.DataStructures;

public class ApfsBTreeIterator<TVal>
{
    private const int MAX_BTREE_DEPTH = 8;
    private readonly ApfsBTree __BTree;
    private readonly IApfsBTreeKey<TVal> __Key;
    /// <summary>
    /// Indexed by node level, so every level must be below MAX_BTREE_DEPTH.
    /// </summary>
    private readonly BTreeNode[] __Nodes = new BTreeNode[MAX_BTREE_DEPTH];
    private readonly uint[] __Indexes = new uint[MAX_BTREE_DEPTH];

    internal ApfsBTreeIterator(ApfsBTree bTree, IApfsBTreeKey<TVal> key)
    {
        __BTree = bTree;
        __Key = key;
        int index = 0;

        BTreeNode node = __BTree.RootNode;
        ulong nodeId = 0;
        ApfsBTreeEntry entry = null;

        while (node.IsIndexNode)
        {
            // Le picks the last child whose key is not above the search key. A negative result
            // means the key precedes every child, so the leftmost child is taken.
            index = __BTree.FindBinary(node, __Key, BTreeFindMode.Le);
            if (index < 0)
            {
                index = 0;
            }

            entry = node.GetEntry((uint)index);
            Set(node.Level, node, (uint)index);
            nodeId = BTreeHelper.GetNodeId(node, bTree.RootNodeId, entry.Val);
            node = __BTree.GetNode(nodeId);
        }

        // At the leaf, Ge finds the first entry at or above the key. If there is none, the
        // position is set on the last entry and Next moves to the first entry of the following
        // leaf.
        index = __BTree.FindBinary(node, __Key, BTreeFindMode.Ge);
        if (index < 0)
        {
            index = (int)node.EntriesCount - 1;
            Set(node.Level, node, (uint)index);
            Next();

            return;
        }

        Set(node.Level, node, (uint)index);
    }

    public bool Next()
    {
        // Example: a leaf with 3 entries at index 2 goes to 3, fails the check, and asks level 1
        // for the next leaf, which restarts at index 0.
        __Indexes[0]++;
        if (__Indexes[0] < __Nodes[0].EntriesCount)
        {
            return true;
        }

        var nextTop = Next(1);
        if (nextTop != null)
        {
            __Indexes[0] = 0;
            __Nodes[0] = nextTop;
            return true;
        }

        return false;
    }

    public ApfsBTreeEntry GetEntry()
    {
        return __Nodes[0]?.GetEntry(__Indexes[0]);
    }

    private BTreeNode Next(ushort level)
    {
        if (level > __BTree.RootNode.Level)
        {
            return null;
        }

        // Returns the child under the next entry at this level, pulling a new node from the level
        // above when this one is used up. Past the root it returns null, and the increment is
        // undone so the stored path stays on the last entry.
        __Indexes[level]++;
        if (__Indexes[level] >= __Nodes[level].EntriesCount)
        {
            var up = Next((ushort)(level + 1));
            if (up != null)
            {
                __Indexes[level] = 0;
                __Nodes[level] = up;
            }
            else
            {
                __Indexes[level]--;
                return null;
            }
        }

        var entry = __Nodes[level].GetEntry(__Indexes[level]);
        var nid = BTreeHelper.GetNodeId(__Nodes[level], __BTree.RootNodeId, entry.Val);

        return __BTree.GetNode(nid);
    }

    private void Set(ulong level, BTreeNode node, uint index)
    {
        __Nodes[level] = node;
        __Indexes[level] = index;
    }
}
