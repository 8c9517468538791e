namespace NetFSTools.APFS;

using System.Runtime.InteropServices;
using Common;
using NetFSTools.APFS.BTree;
using NetFSTools.APFS.DataStructures.Native;
using NetFSTools.APFS.Exception;

/// <summary>
/// An object map: maps a virtual object id, at a transaction, to the block that holds it.
/// </summary>
public class ApfsNodeMapperBTree : ApfsBTree
{
    /// <summary>
    /// In the object map object the tree's block follows the header, the flags, the snapshot count
    /// and the two tree types.
    /// </summary>
    private const int OMAP_TREE_OID_OFFSET = 48;

    public ApfsNodeMapperBTree(ulong objectMapId, ulong xid, ApfsContainer container)
        : base(container, ReadTreeId(container, objectMapId), xid)
    {
        InitRootNode();
    }

    private static ulong ReadTreeId(ApfsContainer container, ulong objectMapId)
    {
        var data = new Segment(container.BlockSize);
        if (!container.ReadAndVerifyHeaderBlock(objectMapId, data))
        {
            throw new ApfsException($"ApfsNodeMapperBTree: cannot read object map {objectMapId}");
        }

        return (ulong)Marshal.ReadInt64(data.Data, OMAP_TREE_OID_OFFSET);
    }

    /// <summary>
    /// The mapping of the object with the latest transaction not above xid; BId is 0 when the
    /// object has none.
    /// </summary>
    public APFS_ObjectMapBTreeValue GetBlockId(ulong objectId, ulong xid)
    {
        var key = new ApfsObjectMapKey(objectId, xid);
        var entry = Lookup(key, false);
        var found = key.Parse(entry.Key);
        if (found == null || found.Inode != objectId)
        {
            return default;
        }

        return key.ParseValue(entry.Val);
    }
}
