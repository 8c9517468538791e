using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures;

/// <summary>
/// A file extent record's value: length in bytes (top byte flags), first physical block and the
/// crypto id of its first block. The sealed-volume extent tree's value has no crypto id (zero).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct APFS_ExtentFileValue
{
    internal ulong LengthAndFlags;
    internal ulong PhysicalBlockNumber;
    internal ulong CryptoId;
}
