/*
 * Packed 48-byte space-manager device record: block, chunk, Cib, Cab and free counts, plus a
 * 32-bit address offset and reserved space.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct APFS_SpacemanDevice
{
    internal readonly ulong BlockCount;
    internal readonly ulong ChunkCount;
    internal readonly uint CibCount;
    internal readonly uint CabCount;
    internal readonly ulong FreeCount;
    internal readonly uint AddressOffset;
    internal readonly uint  Reserved;
    internal readonly ulong Reserved2;
}
