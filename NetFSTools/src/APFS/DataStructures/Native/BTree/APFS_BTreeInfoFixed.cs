/*
 * Packed 16-byte fixed B-tree info: flags, node size, and key and value sizes.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native.BTree;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct APFS_BTreeInfoFixed
{
    internal readonly uint Flags;
    internal readonly uint NodeSize;
    internal readonly uint KeySize;
    internal readonly uint ValSize;
}
