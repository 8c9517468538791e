/*
 * Maps an XFS allocation-group inode header: ten 32-bit fields and then a 64-entry uint array, 40
 * plus 256 bytes, 296 in all with Pack = 1.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.XFS
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public readonly struct XFSAllocationGroupInode
    {
        public readonly uint MagicNumber;
        public readonly uint VersionNumber;
        public readonly uint AllocationGroupNumber;
        public readonly uint AllocationGroupSizeInBlocks;
        public readonly uint InodesCount;
        public readonly uint InodeBtreeRootBlock;
        public readonly uint BTreeLevel;
        public readonly uint FreeInodesCount;
        public readonly uint NewInode;
        public readonly uint Unused;

        /// <summary>
        /// SizeConst fixes the array at 64 inline entries, which the marshaler needs to size the
        /// struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public readonly uint[] Unlinked;
    }
}
