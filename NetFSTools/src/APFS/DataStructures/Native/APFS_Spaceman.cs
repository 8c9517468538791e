using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

/// <summary>
/// The head of the space manager object, up to its main device. The device's AddressOffset
/// points, from the start of this object, to its array of 64-bit chunk-info (or address) block
/// numbers.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct APFS_Spaceman
{
    internal readonly APFS_BlockHeader Header;
    internal readonly uint BlockSize;
    internal readonly uint BlocksPerChunk;
    internal readonly uint ChunksPerCib;
    internal readonly uint CibsPerCab;
    internal readonly APFS_SpacemanDevice MainDev;
}
