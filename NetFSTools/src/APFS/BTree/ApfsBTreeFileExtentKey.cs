using Common;
using NetFSTools.APFS.DataStructures;

namespace NetFSTools.APFS.BTree;

/// <summary>
/// The key of a sealed volume's file extent tree: the data stream id with no type bits, then the
/// extent's offset in the file.
/// </summary>
internal class ApfsBTreeFileExtentKey : ApfsFileExtentKey
{
    public ApfsBTreeFileExtentKey(ulong objectId, ulong logicalAddress) : base(objectId, logicalAddress, true)
    {
    }

    public override IApfsBTreeKey<APFS_ExtentFileValue> Parse(Segment s) =>
        s == null ? null : new ApfsBTreeFileExtentKey(ReadHeader(s), ReadLogicalAddress(s));
}
