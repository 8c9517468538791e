/*
 * Reads directories stored in data blocks by stitching each directory block together from its
 * extents and parsing the data entries inside. ReadDirectoryBlock copies extent data into one
 * pooled block buffer and yields it each time it fills, skipping extents from the leaf offset
 * onward. EnumDirContents then parses the entries after each block's header. Subclasses such as
 * the block reader reuse ReadDirectoryBlock and ReadEntryFromBuffer but bound the entry area
 * differently.
 */
using System.Text;
using Common;
using NetFSTools.XFS.FileSystem;
using NetFSTools.XFS.INode;
using NetFSTools.XFS.INode.Directory;

namespace NetFSTools.XFS
{
    public abstract class XFSEntryExtentDirectory : XFSEntryDirectory
    {
        private ulong __XFS_DIR_LEAF_OFFSET { get; }
        protected Encoding __Encoding { get; }

        protected XFSEntryExtentDirectory(XFSInode inode, XFSFileSystem fileSystem) : base(inode)
        {
            // This is the leaf offset as a block number: 2097152 * 16384 is 32 GiB, so a 4096-byte
            // cluster gives 8388608.
            __XFS_DIR_LEAF_OFFSET = 2097152ul * 16384ul / fileSystem.Space.ClusterSize;
            __Encoding = fileSystem.Encoding;
        }

        public override IEnumerable<IXFSEntryDescriptor> EnumDirContents()
        {

            Segment dst = __XFSSpace.DirectoryBlockBufferPool.Allocate();

            foreach (var segment in ReadDirectoryBlock(dst))
            {
                XFSDirectoryHeader header = new XFSDirectoryHeader(segment, Inode.Superblock.IsFileSystemV5);

                int entryListSize = (int)segment.Size - header.SizeInBytes;

                foreach (IXFSEntryDescriptor desc in ReadEntryFromBuffer(
                    segment.Slice((ulong)header.SizeInBytes, (ulong)(uint)entryListSize)))
                {
                    yield return desc;
                }
            }

            // The buffer goes back to the pool only after the enumeration has run to its end.
            __XFSSpace.DirectoryBlockBufferPool.Free(dst);
        }

        public IEnumerable<Segment> ReadDirectoryBlock(Segment dst)
        {
            IEnumerable<XFSExtentRecordWithMappedData> allExtents =
                (Inode.DataFork as XFSExtent).ReadAllExtents(__XFSSpace.BlockSizeBufferPool.Allocate);

            // Extents count as data blocks until the first one starting exactly at the leaf
            // offset; the buffers of the remaining extents are released straight away.
            IEnumerable<XFSExtentRecordWithMappedData> dirLeafBlocks = allExtents.TakeWhile(HasNotReachLeaf);

            allExtents.Except(dirLeafBlocks).ToList().ForEach(FreeBlock);
            
            
            uint dstOffset = 0;
            
            foreach (var (record, mappedData) in dirLeafBlocks)
            {
                Segment current = mappedData!;
                
                dst.FillFrom(current, 0u, dstOffset, (uint)current.Size);
                dstOffset += (uint)current.Size;

                // The same dst buffer is refilled after each yield, so a caller must finish with
                // one block before asking for the next.
                if (dstOffset == dst.Size)
                {
                    dstOffset = 0;

                    yield return dst;
                }

                __XFSSpace.BlockSizeBufferPool.Free(mappedData!);
            }
            
            // A partly filled buffer is still yielded as a final block.
            if (dstOffset <= 0u)
            {
                yield break;
            }

            yield return dst;
        }

        protected List<IXFSEntryDescriptor> ReadEntryFromBuffer(Segment buffer)
        {
            List<IXFSEntryDescriptor> entryList = new List<IXFSEntryDescriptor>();

            ushort currentOffset = 0;

            while (currentOffset < buffer.Size)
            {
                var entry = XFSDirectoryDataEntry.Create(
                    buffer, ref currentOffset, __Encoding, Inode.Superblock.HasFileType);

                if (entry != null)
                {
                    currentOffset += (ushort)entry.EntrySizeInBytes;
                    entryList.Add(entry);
                }

                // Entries are 8-byte aligned: an entry ending at offset 13 leaves the cursor at
                // 16.
                while (currentOffset % 8 != 0)
                {
                    currentOffset++;
                }
            }

            return entryList;
        }

        private bool HasNotReachLeaf(XFSExtentRecordWithMappedData extent)
        {
            return extent.Record.FileOffsetInBlocks != __XFS_DIR_LEAF_OFFSET;
        }

        private void FreeBlock(XFSExtentRecordWithMappedData extent)
        {
            __XFSSpace.BlockSizeBufferPool.Free(extent.Data);
        }
    }
}
