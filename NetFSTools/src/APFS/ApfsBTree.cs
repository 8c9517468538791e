namespace NetFSTools.APFS;

using System.Runtime.InteropServices;
using Common;
using NetFSTools.APFS.BTree;
using NetFSTools.APFS.DataStructures;
using NetFSTools.APFS.DataStructures.Native.BTree;
using NetFSTools.APFS.Exception;

/// <summary>
/// A B-tree whose nodes are addressed by physical block numbers (the object maps, the
/// sealed-volume extent tree). Subclasses map virtual node ids first.
/// </summary>
public class ApfsBTree
{
    protected readonly ApfsContainer __Container;
    protected readonly ulong __Xid;
    private APFS_BTreeInfo __Info;

    public ApfsBTree(ApfsContainer container, ulong rootNodeId, ulong xid)
    {
        __Container = container;
        RootNodeId = rootNodeId;
        __Xid = xid;
    }

    public ulong RootNodeId { get; }

    public BTreeNode RootNode { get; private set; }

    /// <summary>
    /// Reads the root node and the tree info at its end, which gives the fixed key and value sizes.
    /// </summary>
    public void InitRootNode()
    {
        var data = ReadNode(RootNodeId);
        __Info = Marshal.PtrToStructure<APFS_BTreeInfo>(data.Data + (int)(data.Size - (ulong)Marshal.SizeOf<APFS_BTreeInfo>()));
        RootNode = new BTreeNode(data, __Info.Fixed.KeySize, __Info.Fixed.ValSize);
    }

    public BTreeNode GetNode(ulong nodeId)
    {
        return new BTreeNode(ReadNode(nodeId), __Info.Fixed.KeySize, __Info.Fixed.ValSize);
    }

    protected virtual Segment ReadNode(ulong nodeId)
    {
        var data = new Segment(__Container.BlockSize);
        if (!__Container.ReadAndVerifyHeaderBlock(nodeId, data))
        {
            throw new ApfsException($"ApfsBTree: cannot read node {nodeId}");
        }

        return data;
    }

    /// <summary>
    /// Descends through the index nodes by the last key not above the search key. exact = false
    /// gives the last record not above the key (the extent that covers an offset). Nothing found
    /// gives an entry with a null key and value.
    /// </summary>
    public ApfsBTreeEntry Lookup<TVal>(IApfsBTreeKey<TVal> key, bool exact = true)
    {
        var node = RootNode;
        while (node.IsIndexNode)
        {
            var index = FindBinary(node, key, BTreeFindMode.Le);
            if (index < 0)
            {
                return new ApfsBTreeEntry();
            }

            node = GetNode(BTreeHelper.GetNodeId(node, RootNodeId, node.GetEntry((uint)index).Val));
        }

        var found = FindBinary(node, key, exact ? BTreeFindMode.Eq : BTreeFindMode.Le);
        return found < 0 ? new ApfsBTreeEntry() : node.GetEntry((uint)found);
    }

    /// <summary>
    /// Returns the index of the entry that meets the mode against the key, or -1.
    /// </summary>
    public int FindBinary<TVal>(BTreeNode node, IApfsBTreeKey<TVal> key, BTreeFindMode mode)
    {
        var count = (int)node.EntriesCount;
        var lower = FirstEntryAbove(node, key, false);
        var upper = FirstEntryAbove(node, key, true);
        var index = mode switch
        {
            BTreeFindMode.Eq => lower < upper ? lower : -1,
            BTreeFindMode.Le => upper - 1,
            BTreeFindMode.Lt => lower - 1,
            BTreeFindMode.Ge => lower,
            _ => upper,
        };
        return index < count ? index : -1;
    }

    /// <summary>
    /// The index of the first entry above the key; with passEqual false, of the first not below it.
    /// </summary>
    private static int FirstEntryAbove<TVal>(BTreeNode node, IApfsBTreeKey<TVal> key, bool passEqual)
    {
        int low = 0;
        int high = (int)node.EntriesCount;
        while (low < high)
        {
            var middle = (low + high) / 2;
            var compare = key.Compare(key.Parse(node.GetEntry((uint)middle).Key));
            if (compare > 0 || (passEqual && compare == 0))
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        return low;
    }
}
