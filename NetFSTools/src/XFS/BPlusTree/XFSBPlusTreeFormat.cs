/*
 * Abstract description of one kind of on-disk B+tree node. Derived formats supply header and
 * key/pointer sizes, magic validation and pointer decoding. NodeHeader and LeafNode use these to
 * locate pointers and records.
 */
using Common;

namespace NetFSTools.XFS.BPlusTree
{
    public abstract class XFSBPlusTreeFormat
    {
        protected abstract int __HeaderSizeWithoutFS5MetadataSize { get; }
        protected abstract int __FS5MetadataSize { get; }

        public abstract int KeySize { get; }
        public abstract int PointerSize { get; }

        public int KeyPointerSize => KeySize + PointerSize;

        public virtual int RecordSize => KeyPointerSize;

        public int GetTotalHeaderSize(bool isFileSystemV5)
        {
            // For example, a 16-byte header with 40 bytes of v5 metadata gives 56 on a v5
            // filesystem and 16 otherwise.
            return __HeaderSizeWithoutFS5MetadataSize + (isFileSystemV5 ? __FS5MetadataSize : 0);
        }

        public abstract void CheckNodeMagicNumber(uint magicNumber);

        public abstract ulong? DescriptorToFsBlock(Segment buffer, ref int offset);
    }
}
