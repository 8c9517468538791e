/*
 * Packed 16-byte object map value: flags, a size, then a 64-bit block id.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct APFS_ObjectMapBTreeValue
{
    public readonly uint Flags;
    public readonly uint Size;
    public readonly ulong BId;
}
