using System.Runtime.InteropServices;
using Common;
using NetFSTools.APFS.DataStructures;
using NetFSTools.APFS.DataStructures.Native;

namespace NetFSTools.APFS.BTree;

/// <summary>
/// The key of a file extent record in the file-system tree: the header with the data stream id,
/// then the extent's offset in the file.
/// </summary>
internal class ApfsFileExtentKey : ApfsFsTreeKey<APFS_ExtentFileValue>, IApfsFileExtentBTreeKey
{
    public ApfsFileExtentKey(ulong objectId, ulong logicalAddress)
        : this((objectId & OBJ_ID_MASK) | ApfsNodeEntryKeyType.EXTENT_8, logicalAddress, true)
    {
    }

    /// <summary>
    /// Takes the header as it stands (rawHeader tells this form apart).
    /// </summary>
    protected ApfsFileExtentKey(ulong header, ulong logicalAddress, bool rawHeader) : base(header)
    {
        LogicalAddress = logicalAddress;
    }

    public ulong LogicalAddress { get; }

    protected override int CompareRest(ApfsFsTreeKey<APFS_ExtentFileValue> other) =>
        LogicalAddress.CompareTo(((ApfsFileExtentKey)other).LogicalAddress);

    public override IApfsBTreeKey<APFS_ExtentFileValue> Parse(Segment s) =>
        s == null ? null : new ApfsFileExtentKey(ReadHeader(s), ReadLogicalAddress(s), true);

    protected static ulong ReadLogicalAddress(Segment s) =>
        s.Size >= 2 * sizeof(ulong) ? (ulong)Marshal.ReadInt64(s.Data, sizeof(ulong)) : 0;
}
