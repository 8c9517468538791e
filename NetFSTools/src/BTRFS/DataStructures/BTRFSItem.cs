using System.Runtime.InteropServices;

namespace NetFSTools.BTRFS.DataStructures;

/// <summary>
/// struct btrfs_item: a leaf's item header, 17 + 4 + 4 = 25 bytes packed. Offset counts from the end
/// of the node header.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal readonly struct BTRFSItem
{
    public readonly BTRFSKey Key;
    public readonly uint Offset;
    public readonly uint Size;
}
