/*
 * Packed 4-byte table entry that holds only key and value offsets, with no lengths.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native.BTree;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct APFS_BTreeEntryFixed
{
    public ushort KeyOffset;
    public ushort ValueOffset;
}
