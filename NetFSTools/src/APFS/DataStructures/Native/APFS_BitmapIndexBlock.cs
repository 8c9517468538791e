/*
 * Packed on-disk bitmap index block: a block header, then an index number and a count of record
 * blocks.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct APFS_BitmapIndexBlock
{
    public readonly APFS_BlockHeader Header;
    public readonly uint IndexNumber;
    public readonly uint RecordBlocksCount;
}
