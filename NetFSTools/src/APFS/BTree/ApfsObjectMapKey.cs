using System.Runtime.InteropServices;
using Common;
using NetFSTools.APFS.DataStructures.Native;

namespace NetFSTools.APFS.BTree;

/// <summary>
/// An object map key: the virtual object id (kept in Inode), then the transaction id; both order
/// the records.
/// </summary>
internal class ApfsObjectMapKey : IApfsBTreeKey<APFS_ObjectMapBTreeValue>
{
    public ApfsObjectMapKey(ulong objectId, ulong xid)
    {
        Inode = objectId;
        Xid = xid;
    }

    public ulong Inode { get; }

    public ulong Xid { get; }

    public int Compare(IApfsBTreeKey<APFS_ObjectMapBTreeValue> other)
    {
        var otherKey = (ApfsObjectMapKey)other;
        var result = Inode.CompareTo(otherKey.Inode);
        return result != 0 ? result : Xid.CompareTo(otherKey.Xid);
    }

    public IApfsBTreeKey<APFS_ObjectMapBTreeValue> Parse(Segment s)
    {
        return s == null ? null : new ApfsObjectMapKey((ulong)Marshal.ReadInt64(s.Data), (ulong)Marshal.ReadInt64(s.Data, sizeof(ulong)));
    }

    public APFS_ObjectMapBTreeValue ParseValue(Segment s) => BTreeHelper.ReadValue<APFS_ObjectMapBTreeValue>(s);
}
