/*
 * Maps an XFS allocation-group free-space header as fourteen consecutive 32-bit fields, 56 bytes
 * with Pack = 1. XFS writes these fields big-endian, so on a little-endian host each value read
 * straight into this struct needs its bytes reversed.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.XFS
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AllocationGroupFreeSpaceBlock
    {
        public readonly uint MagicNumber;
        public readonly uint VersionNumber;
        public readonly uint AllocationGroupNumber;
        public readonly uint AllocationGroupSizeInBlocks;
        public readonly uint FreeSpaceBPlusTreeByBlockNumber;
        public readonly uint FreeSpaceBPlusTreeByExtentSize;
        public readonly uint ReverseMappingBPlusTree;
        /// <summary>
        /// Each level field is the tree height for the tree field three lines above it.
        /// </summary>
        public readonly uint FreeSpaceBPlusTreeByBlockNumberLevel;
        public readonly uint FreeSpaceBPlusTreeByExtentSizeLevel;
        public readonly uint ReverseMappingBPlusTreeLevel;
        public readonly uint FreeListBlockFirstIndex;
        public readonly uint FreeListBlockLastIndex;
        public readonly uint FreeListBlockCount;
        public readonly uint FreeBlocks;
    }
}
