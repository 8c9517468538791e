using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.APFS.BTree;

/// <summary>
/// A file-system tree key starts with the object id in the low 60 bits and the record type in the
/// high 4 (kept whole in Inode). Records sort by object id, then type, then the rest of the key.
/// </summary>
internal abstract class ApfsFsTreeKey<TVal> : IApfsBTreeKey<TVal> where TVal : struct
{
    protected const ulong OBJ_ID_MASK = 0x0FFFFFFFFFFFFFFF;
    private const int OBJ_TYPE_SHIFT = 60;

    protected ApfsFsTreeKey(ulong objectIdAndType)
    {
        Inode = objectIdAndType;
    }

    public ulong Inode { get; }

    public int Compare(IApfsBTreeKey<TVal> other)
    {
        var otherKey = (ApfsFsTreeKey<TVal>)other;
        var result = (Inode & OBJ_ID_MASK).CompareTo(otherKey.Inode & OBJ_ID_MASK);
        if (result == 0)
        {
            result = (Inode >> OBJ_TYPE_SHIFT).CompareTo(otherKey.Inode >> OBJ_TYPE_SHIFT);
        }

        return result != 0 ? result : CompareRest(otherKey);
    }

    /// <summary>
    /// Compares what follows the header, for two keys of the same object and type.
    /// </summary>
    protected virtual int CompareRest(ApfsFsTreeKey<TVal> other) => 0;

    public abstract IApfsBTreeKey<TVal> Parse(Segment s);

    public TVal ParseValue(Segment s) => BTreeHelper.ReadValue<TVal>(s);

    protected static ulong ReadHeader(Segment s) => (ulong)Marshal.ReadInt64(s.Data);
}
