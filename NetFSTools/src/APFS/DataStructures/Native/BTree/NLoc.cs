/*
 * Packed 4-byte location made of a 16-bit offset and a 16-bit length.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native.BTree;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct NLoc
{
    internal ushort Offset;
    internal ushort Length;
}
