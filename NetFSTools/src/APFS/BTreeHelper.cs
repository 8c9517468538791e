namespace NetFSTools.APFS;

using System.Runtime.InteropServices;
using Common;
using NetFSTools.APFS.BTree;

internal static class BTreeHelper
{
    /// <summary>
    /// A found record belongs to the searched object when its object id and type are the same.
    /// </summary>
    internal static bool ValidateFound<TVal>(IApfsBTreeKey<TVal> searchKey, IApfsBTreeKey<TVal> foundKey)
    {
        return foundKey != null && foundKey.Inode == searchKey.Inode;
    }

    /// <summary>
    /// An index node's value is the 64-bit id of the child node.
    /// </summary>
    internal static ulong GetNodeId(BTreeNode node, ulong rootNodeId, Segment val)
    {
        return (ulong)Marshal.ReadInt64(val.Data);
    }

    /// <summary>
    /// A value shorter than the struct (the sealed-volume extent value has no crypto id) leaves the
    /// rest zero; a missing value gives the default.
    /// </summary>
    internal static T ReadValue<T>(Segment val) where T : struct
    {
        if (val == null)
        {
            return default;
        }

        var size = Marshal.SizeOf<T>();
        if (val.Size >= (ulong)size)
        {
            return Marshal.PtrToStructure<T>(val.Data);
        }

        var buffer = new Segment(size);
        buffer.FillZero();
        buffer.FillFrom(val, 0, 0, val.Size);
        return Marshal.PtrToStructure<T>(buffer.Data);
    }
}
