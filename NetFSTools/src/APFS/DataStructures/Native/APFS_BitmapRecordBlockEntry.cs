/*
 * One packed 32-byte bitmap record entry, laid out as 8+8+4+4+8 bytes.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct APFS_BitmapRecordBlockEntry
{
    public readonly ulong BitmapBlockXid;
    /// <summary>
    /// It is private but must stay, so that the two counts and BitmapBlockAddress land at offsets
    /// 16, 20 and 24.
    /// </summary>
    private readonly ulong BitmapAddress;
    public readonly uint BitmapBlockCount;
    public readonly uint BitmapFreeCount;
    public readonly long BitmapBlockAddress;
}
