/*
 * Packed bitmap record block: a block header, an index, then the number of chunk-info entries.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct APFS_BitmapRecordBlock
{
    public readonly APFS_BlockHeader Header;
    /// <summary>
    /// It is private but must stay, so that ChunkInfoCount sits at its on-disk offset.
    /// </summary>
    private readonly uint Index;
    public readonly uint ChunkInfoCount;
}
