/*
 * Packed checkpoint map header: a block header, flags and a mapping count.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native.CheckPointMap;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct APFS_CheckPointMap
{
    public readonly APFS_BlockHeader Header;
    public readonly uint Flags;
    public readonly uint Count;
}
