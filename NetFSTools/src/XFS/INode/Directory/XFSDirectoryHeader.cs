using Common;
using NetFSTools.HFS.Utils;

namespace NetFSTools.XFS.INode.Directory
{
    /// <summary>
    /// Header of a directory data or block block: the magic number, on version 5 the metadata
    /// header (CRC, block number, LSN, UUID, owner), then three best-free hints (and on version 5
    /// a 4-byte pad).
    /// </summary>
    public class XFSDirectoryHeader
    {
        private const int BEST_FREE_COUNT = 3;
        private const int V4_SIZE_IN_BYTES = 16;
        private const int V5_SIZE_IN_BYTES = 64;

        public uint MagicNumber { get; }

        public XFS5FSHeaderMetadata? Metadata { get; }

        public XFSBestFree[] BestFree { get; } = new XFSBestFree[BEST_FREE_COUNT];

        public int SizeInBytes { get; }

        public XFSDirectoryHeader(Segment block, bool isFileSystemV5)
        {
            MagicNumber = (uint)CustomMarshaler.ReadInt32(block.Data, 0);
            int offset = 4;
            if (isFileSystemV5)
            {
                Metadata = (XFS5FSHeaderMetadata)CustomMarshaler.PtrToStructure(block, typeof(XFS5FSHeaderMetadata), offset);
                offset += 44;
            }

            for (int i = 0; i < BEST_FREE_COUNT; i++, offset += 4)
            {
                BestFree[i] = (XFSBestFree)CustomMarshaler.PtrToStructure(block, typeof(XFSBestFree), offset);
            }

            SizeInBytes = isFileSystemV5 ? V5_SIZE_IN_BYTES : V4_SIZE_IN_BYTES;
        }
    }
}
