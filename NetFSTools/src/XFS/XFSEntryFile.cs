/*
 * Streams a regular file's contents as a sequence of freshly allocated segments, read through the
 * inode's data fork in chunks of up to about 2 MiB.
 */
using Common;
using NetFSTools.XFS.INode;

namespace NetFSTools.XFS
{
    public class XFSEntryFile : XFSEntry
    {
        public XFSEntryFile(XFSInode inode) : base(inode)
        {
        }

        public IEnumerable<Segment> BytesStream()
        {
            // currently set the read buffer to 2M this might slow down the performance;
            var blockSize = Inode.Superblock.BlockSize;
            // Rounds 2 MiB down to a whole number of blocks: a 3000-byte block gives 699 blocks,
            // or 2097000 bytes.
            var maxBufferSize = 2 * 1024 * 1024 / blockSize * blockSize;

            ulong readBytes = 0;

            var fileSize = (ulong)Inode.Header.Size;

            while (readBytes < fileSize)
            {
                // The final chunk holds only the remaining bytes.
                uint readSize = (uint)Math.Min(maxBufferSize, fileSize - readBytes);
                Segment dst = new Segment(readSize);
                
                Inode.DataFork.ReadData(readBytes, readSize, dst);

                readBytes += readSize;
                yield return dst;
            }
        }
    }
}
