using System.Runtime.InteropServices;

namespace NetFSTools.BTRFS.DataStructures;

/// <summary>
/// struct btrfs_header: the first 101 bytes of every tree node.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal readonly struct BTRFSHeader
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public readonly byte[] Csum;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public readonly byte[] Fsid;

    public readonly ulong Bytenr;
    public readonly ulong Flags;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public readonly byte[] ChunkTreeUuid;

    public readonly ulong Generation;
    public readonly ulong Owner;

    // nritems: the number of items (leaf) or key pointers (node)
    public readonly uint Nritems;

    // 0 for a leaf
    public readonly byte Level;
}
