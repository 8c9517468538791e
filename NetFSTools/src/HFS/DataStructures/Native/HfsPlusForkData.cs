using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

/// <summary>
/// 80 bytes: 8 + 4 + 4 plus 64 of extents. totalBlocks must cover logicalSize; for example, 5000
/// bytes in 4096-byte blocks needs 2.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HfsPlusForkData
{
    public ulong logicalSize;                    /* fork's logical size in bytes */
    public uint clumpSize;                      /* fork's clump size in bytes */
    public uint totalBlocks;                    /* total blocks used by this fork */

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public HfsPlusExtentDescriptor[] extents;                      /* initial set of extents */
}
