/*
 * Packed 16-byte map value of flags, size and block id, with the same layout as
 * APFS_ObjectMapBTreeValue.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct APFS_ValueBNodeIdMap
{
    public readonly uint Flags;
    public readonly uint Size;
    public readonly ulong BId;
}
