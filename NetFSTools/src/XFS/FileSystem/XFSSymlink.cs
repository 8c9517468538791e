/*
 * Reads a symbolic link's target text from an inode. Create picks a reader by data fork format:
 * local for targets held in the inode, extents for targets held in data blocks. Any other format
 * throws PartitionException. Both readers size the result from the inode's recorded size and
 * decode it with the caller's encoding.
 */
using System.Text;
using Common;

using NetFSTools.HFS.Utils;
using NetFSTools.XFS.INode;

namespace NetFSTools.XFS.FileSystem
{
    public abstract class XFSSymlink
    {
        public abstract string ReadSymlink(XFSInode inode, Encoding encoding);

        public static string Create(XFSInode inode, Encoding encoding)
        {
            switch (inode.Header.DataForkFormat)
            {
                case XFSDataForkFormat.XFS_DINODE_FMT_LOCAL:
                    return new ShortFormSymlink().ReadSymlink(inode, encoding);

                case XFSDataForkFormat.XFS_DINODE_FMT_EXTENTS:
                    return new ExtentSymlink().ReadSymlink(inode, encoding);

                default:
                    throw new PartitionException("Illegal symbolic link data fork format");
            }
        }

        private class ShortFormSymlink : XFSSymlink
        {
            public override string ReadSymlink(XFSInode inode, Encoding encoding)
            {
                // The inode size is the link length in bytes, and exactly that many bytes are read
                // from the start of the in-inode fork.
                uint size = (uint)inode.Header.Size;

                Segment buffer = new Segment(size);
                inode.DataFork.ReadData(0, size, buffer);

                return encoding.GetString(buffer.GetByteArray());
            }
        }

        private class ExtentSymlink : XFSSymlink
        {
            private const uint FS_5_SYMLINK_HEADER_SIZE = 56;

            public override string ReadSymlink(XFSInode inode, Encoding encoding)
            {
                uint size = (uint)inode.Header.Size;

                Segment buffer = new Segment(size);
                uint desDataOffset = 0;

                XFSSuperblock superblock = inode.Superblock;
                // On v5 filesystems each mapped block starts with a 56-byte header that is
                // skipped; older filesystems hold raw target bytes from offset 0.
                uint sourceDataOffset = superblock.IsFileSystemV5 ? FS_5_SYMLINK_HEADER_SIZE : 0;

                foreach ((_, Segment mappedData) in ((XFSExtent)inode.DataFork).ReadAllExtents(inode.XFSSpace.BlockSizeBufferPool.Allocate))
                {
                    // Copies only the bytes still missing, capped by the block's payload; for
                    // example, a 100-byte target in a 4096-byte v5 block copies min(100, 4040) =
                    // 100 bytes.
                    uint dataToCopy = (uint)System.Math.Min(size - desDataOffset, mappedData.Size - sourceDataOffset);

                    buffer.FillFrom(mappedData, sourceDataOffset, desDataOffset, dataToCopy);
                    desDataOffset += dataToCopy;

                    // Each mapped block came from the pool's Allocate and is returned as soon as
                    // its bytes are copied.
                    inode.XFSSpace.BlockSizeBufferPool.Free(mappedData);
                }

                return encoding.GetString(buffer.GetByteArray());
            }
        }
    }
}
