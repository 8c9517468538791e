/*
 * Describes the node layout of an allocation group free-space B+tree for the generic tree reader:
 * a 16-byte header plus 40 bytes on v5, 8-byte keys, 4-byte pointers and leaf records the size of
 * a key. It also supplies magic validation and converts group-relative block pointers to
 * filesystem blocks through the superblock.
 */
using Common;

using NetFSTools.HFS.Utils;
using NetFSTools.XFS.INode;

namespace NetFSTools.XFS.BPlusTree
{
    /* http://xfs.org/docs/xfsdocs-xml-dev/XFS_Filesystem_Structure/tmp/en-US/html/Allocation_Groups-2.html#Free_Space_B_Trees */
    public class AGFreeSpaceTree : XFSBPlusTreeFormat
    {
        private uint __AllocationGroupNumber { get; }
        private XFSSuperblock __SuperBlock { get; }

        protected override int __HeaderSizeWithoutFS5MetadataSize => 16;
        protected override int __FS5MetadataSize => 40;

        public override int KeySize => 8;
        public override int PointerSize => 4;

        // A leaf record holds the same start block and block count as a key.
        public override int RecordSize => KeySize;

        public AGFreeSpaceTree(uint allocationGroupNumber, XFSSuperblock superblock)
        {
            __AllocationGroupNumber = allocationGroupNumber;
            __SuperBlock = superblock;
        }


        public override void CheckNodeMagicNumber(uint magicNumber)
        {
            // Only the two listed magic values pass; any other value throws PartitionException, so
            // the node is never parsed further.
            if (magicNumber != 0x41425442 /*ABTB*/ &&
                magicNumber != 0x41423342 /*AB3B*/)
            {
                throw new PartitionException("Invalid magic number");
            }
        }

        public override ulong? DescriptorToFsBlock(Segment buffer, ref int offset)
        {
            uint block = (uint)CustomMarshaler.ReadInt32(buffer.Data, offset);
            // The offset moves by the 4-byte pointer size even when the result is null, so the
            // left and right sibling reads stay aligned.
            offset += PointerSize;

            // A pointer of 0 or all ones means no block and yields null, which NodeHeader keeps as
            // a missing sibling; other values are relative to this allocation group and must be
            // converted.
            return block == 0 || block == uint.MaxValue
                ? null
                : XFSClusterSpace.AGBlockToFSBlock(__AllocationGroupNumber, block, __SuperBlock);
        }
    }
}
