/*
 * Packed 8-byte table entry that locates a key and a value by 16-bit offset and length.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native.BTree;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct APFS_BTreeEntry
{
    public ushort KeyOffset;
    public ushort KeyLength;
    public ushort ValueOffset;
    public ushort ValueLength;
}
