/*
 * Packed 16-byte extent: a 64-bit start block and a block count.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct KeyExtent
{
    internal readonly ulong Block;
    internal readonly ulong BlockCount;
}
