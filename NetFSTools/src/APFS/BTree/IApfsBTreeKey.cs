/*
 * Contract for APFS B-tree keys: the owning inode, an ordering against another key, parsing a key
 * from a Segment and decoding its value as TVal.
 */
using Common;

namespace NetFSTools.APFS.BTree;

public interface IApfsBTreeKey<TVal>
{
    public ulong Inode { get; }
    public int Compare(IApfsBTreeKey<TVal> other);
    public IApfsBTreeKey<TVal> Parse(Segment s);
    public TVal ParseValue(Segment s);
}
