/*
 * Reads a single-block directory, where one block holds the header, the data entries, a leaf array
 * of 8-byte entries and an 8-byte tail. For each block from ReadDirectoryBlock, it reads the leaf
 * count from the tail, checks that it fits, and parses only the bytes between the header and the
 * leaf array.
 */
using Common;
using NetFSTools.XFS.FileSystem;
using NetFSTools.XFS.INode;
using NetFSTools.XFS.INode.Directory;
using NetFSTools.HFS.Utils;

namespace NetFSTools.XFS
{
    public class BlockDirectory : XFSEntryExtentDirectory
    {
        private const int LEAF_ENTRY_SIZE_IN_BYTES = 8;
        private const int TAIL_SIZE_IN_BYTES = 8;

        public BlockDirectory(XFSInode inode, XFSFileSystem fileSystem) : base(inode, fileSystem)
        {
        }

        public override IEnumerable<IXFSEntryDescriptor> EnumDirContents()
        {
            Segment dst = __XFSSpace.DirectoryBlockBufferPool.Allocate();
            
            foreach (var segment in ReadDirectoryBlock(dst))
            {
                // see https://xfs.wiki.kernel.org/Data_structures (Block)
                XFSDirectoryHeader header = new XFSDirectoryHeader(segment, Inode.Superblock.IsFileSystemV5);

                int tailOffset = (int)segment.Size - TAIL_SIZE_IN_BYTES;
                int leafEntryCount = CustomMarshaler.ReadInt32(segment.Data, tailOffset);
                int availableSizeInBytes = (int)segment.Size - header.SizeInBytes - TAIL_SIZE_IN_BYTES;

                // Checks the count against the space left after the header and tail before any
                // size is derived from it, so a corrupt count cannot produce a negative or
                // oversized entry area.
                if (availableSizeInBytes < 0 || leafEntryCount < 0 ||
                    leafEntryCount > availableSizeInBytes / LEAF_ENTRY_SIZE_IN_BYTES)
                {
                    throw new InvalidDataException("Directory block leaf count does not fit in the directory block.");
                }

                int leafSizeInBytes = leafEntryCount * LEAF_ENTRY_SIZE_IN_BYTES;
                
                // Example: a 4096-byte block with a 64-byte header and 10 leaf entries leaves 4096
                // - 64 - 80 - 8 = 3944 bytes of entries.
                int entryListSize = (int)segment.Size - header.SizeInBytes - leafSizeInBytes - TAIL_SIZE_IN_BYTES; 

                List<IXFSEntryDescriptor> entryListDescriptors = ReadEntryFromBuffer(segment.Slice((ulong)header.SizeInBytes, (ulong)(uint)entryListSize));

                foreach (IXFSEntryDescriptor desc in entryListDescriptors)
                {
                    yield return desc;
                }
            }

            __XFSSpace.DirectoryBlockBufferPool.Free(dst);
        }
    }
}
