/*
 * Gives the generic B+tree reader the node layout of an inode's extent-map tree: a 24-byte header
 * plus 48 bytes on v5, 8-byte keys and pointers, magic validation, and pointers that are already
 * filesystem block numbers.
 */
using Common;

using NetFSTools.HFS.Utils;

namespace NetFSTools.XFS.BPlusTree
{
    /* http://xfs.org/docs/xfsdocs-xml-dev/XFS_Filesystem_Structure/tmp/en-US/html/Inode_Records.html#Extents_Lists */
    public class ExtentListTree : XFSBPlusTreeFormat
    {
        protected override int __HeaderSizeWithoutFS5MetadataSize => 24;
        protected override int __FS5MetadataSize => 48;

        public override int KeySize => 8;
        public override int PointerSize => 8;

        public override void CheckNodeMagicNumber(uint magicNumber)
        {
            if (magicNumber != 0x424D4150 /*BMAP*/ &&
                magicNumber!= 0x424D4133 /*BMA3*/)
            {
                throw new PartitionException("Invalid magic number");
            }
        }

        public override ulong? DescriptorToFsBlock(Segment buffer, ref int offset)
        {
            ulong logicalOffset = (ulong)CustomMarshaler.ReadInt64(buffer.Data, offset);
            offset += 8;

            // Zero and all ones read as no block and become null; any other value is returned
            // unchanged, with no group conversion.
            return logicalOffset == 0 || logicalOffset == ulong.MaxValue
                ? null
                : logicalOffset;
        }
    }
}
