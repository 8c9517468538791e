using Common;

using NetFSTools.HFS.Utils;
using NetFSTools.XFS.INode;

namespace NetFSTools.XFS.BPlusTree
{
    public class XFSBPlusTreeHeader
    {
        public XFSBPlusTreeHeader(int level, int recordsNumber, int pointerOffset, XFSBPlusTreeFormat format)
        {
            Level = level;
            RecordsNumber = recordsNumber;
            PointerOffset = pointerOffset;
            Format = format;
        }

        public int Level { get; }

        public int RecordsNumber { get; }

        /// <summary>
        /// Byte offset of the first pointer in the node buffer. Pointers follow a key area sized
        /// for the largest possible number of pairs.
        /// </summary>
        public int PointerOffset { get; }

        public XFSBPlusTreeFormat Format { get; }

        public class RootNodeHeader : XFSBPlusTreeHeader
        {
            private RootNodeHeader(int level, int recordsNumber, int pointerOffset, XFSBPlusTreeFormat format) 
                : base(level, recordsNumber, pointerOffset, format)
            {
            }

            /// <summary>
            /// The root always uses the extent-list format, whichever format is used further down.
            /// </summary>
            public static RootNodeHeader Create(Segment buffer, XFSInode inode)
            {
                int offset = 0;

                // 2 bytes, The level of the tree for this root block.
                short level = CustomMarshaler.ReadInt16(buffer.Data, offset);
                offset += 2;

                // 2 bytes, The number of records in the root block.
                short number = CustomMarshaler.ReadInt16(buffer.Data, offset);
                offset += 2;

                // The root block lives in the inode, its pointer offset depends on the inode's fork size.
                ExtentListTree tempFormat = new ExtentListTree();
                int newPointerOffset = CalculatePointerOffset(inode, tempFormat);

                return new RootNodeHeader(level, number, newPointerOffset, tempFormat);
            }

            private static int CalculatePointerOffset(XFSInode inode, XFSBPlusTreeFormat format)
            {
                XFSSuperblock superblock = inode.Superblock;
                byte inodeForkOffset = inode.Header.Forkoff;

                // A nonzero Forkoff is in 8-byte units, so 15 gives 120 bytes. When it is 0, the
                // whole area after the inode header is used.
                int forkSize = inodeForkOffset > 0
                    ? inodeForkOffset << 3
                    : superblock.InodeSizeInBytes - superblock.InodeHeaderSizeInBytes;
                // The root header holds only the 2-byte level and the 2-byte record count.
                int blockHeaderSize = 4;
                int keyPointerSize = format.KeyPointerSize;

                // Take space available for maximum keys and pointers and truncate to an exact number of keys stored.
                int keyOffset = (forkSize - blockHeaderSize) / keyPointerSize * format.KeySize;

                return keyOffset + blockHeaderSize;
            }
        }

        public class NodeHeader : XFSBPlusTreeHeader
        {
            public ulong? LeftSiblingFileSystemBlockNumber { get; }

            public ulong? RightSiblingFileSystemBlockNumber { get; }

            private NodeHeader(int level, int recordsNumber, int pointerOffset, XFSBPlusTreeFormat format,
                ulong? leftSiblingFileSystemBlockNumber, ulong? rightSiblingFileSystemBlockNumber) 
                : base(level, recordsNumber, pointerOffset, format)
            {
                LeftSiblingFileSystemBlockNumber = leftSiblingFileSystemBlockNumber;
                RightSiblingFileSystemBlockNumber = rightSiblingFileSystemBlockNumber;
            }

            public static NodeHeader Create(Segment buffer, XFSBPlusTreeFormat format, XFSClusterSpace space)
            {
                int headerActualSizeOnDisk = format.GetTotalHeaderSize(space.Superblock.IsFileSystemV5);

                int offset = 0;

                // 4 bytes, the magic number of the node.
                uint magicNumber = (uint)CustomMarshaler.ReadInt32(buffer.Data, offset);
                offset += 4;

                // The magic number is checked before any other field is read, so a block of the
                // wrong kind is rejected early.
                format.CheckNodeMagicNumber(magicNumber);

                // Keys fill the space after the header up to the maximum number of key/pointer pairs,
                // the pointers follow them.
                long remainingSpaceOnDisk = space.ClusterSize - headerActualSizeOnDisk;
                int pointerOffset = (int)(remainingSpaceOnDisk / format.KeyPointerSize * format.KeySize + headerActualSizeOnDisk);

                // 2 bytes, the level of the tree for this node. Leaves = 0.
                short level = CustomMarshaler.ReadInt16(buffer.Data, offset);
                offset += 2;

                // 2 bytes, the number of records in this node.
                short numrecs = CustomMarshaler.ReadInt16(buffer.Data, offset);
                offset += 2;

                // Rejects negative counts, headers larger than the cluster, and counts that cannot
                // fit. Internal nodes hold key/pointer pairs, leaves hold records.
                if (numrecs < 0 || remainingSpaceOnDisk < 0 || numrecs > remainingSpaceOnDisk / (level > 0 ? format.KeyPointerSize : format.RecordSize))
                {
                    throw new PartitionException("Invalid number of records");
                }

                // 8 bytes or 4 bytes (depends on File System block pointer size)
                ulong? leftSiblingFsBlock = format.DescriptorToFsBlock(buffer, ref offset);

                // 8 bytes or 4 bytes (depends on File System block pointer size)
                ulong? rightSiblingFsBlock = format.DescriptorToFsBlock(buffer, ref offset);

                return new NodeHeader(level, numrecs, pointerOffset, format, leftSiblingFsBlock, rightSiblingFsBlock);
            }
        }
    }
}
