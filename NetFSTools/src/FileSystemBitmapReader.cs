/*
 * Scans a cluster allocation bitmap for runs of clusters whose bit equals a requested value and
 * returns each run as a range of sectors. FindBlockFrom turns an LBA into a cluster index, calls
 * FindBitFrom once to find the first matching bit and again to find the first opposite bit, then
 * GetBlockOfSectors turns that cluster range back into a start LBA and sector count. FindBitFrom
 * walks the bitmap through ReadBlock, which refills one reused buffer per call. The bitmap length
 * is capped to what the partition needs, so bits past that point are never examined.
 */
using System;
using Common;

namespace NetFSTools
{
    public class FileSystemBitmapReader
    {

        private const double BITS_IN_BYTE = 8d;
        private readonly ulong __BitmapSize;
        private readonly ulong __SectorsPerCluster;
        private readonly IFileSystemBitmap __Bitmap;
        private readonly Segment __BitmapBlockBuffer;

        public FileSystemBitmapReader(IFileSystemWithBitmap fileSystem, UInt64 startSector, UInt64 partitionSectorCount)
        {
            // FAT file systems are rejected here, before any bitmap member is touched.
            if (fileSystem is FAT.FATFileSystem) { throw new ArgumentException("fileSystem not supported"); }
            __Bitmap = fileSystem.Bitmap;
            __BitmapSize = GetBitmapSize(fileSystem, partitionSectorCount);
            __BitmapBlockBuffer = new Segment(fileSystem.GetBitmapMaxBlockSize());
            Offset = startSector;
            __SectorsPerCluster = fileSystem.SectorsPerCluster;
        }

        public ulong Offset { get; }

        private static UInt64 GetBitmapSize(IFileSystemWithBitmap fileSystem, UInt64 partitionSectorCount)
        {
            var bitmapSize = fileSystem.Bitmap.Size;
            // Number of bytes needed for one bit per cluster, rounded up; for example 80000
            // sectors at 8 per cluster gives 10000 clusters and 1250 bytes.
            var requiredBitmapSize = (UInt64)Math.Ceiling(partitionSectorCount / fileSystem.SectorsPerCluster / BITS_IN_BYTE);
            return Math.Min(bitmapSize, requiredBitmapSize);
        }

        private UInt32 GetBytesToRead(UInt64 startCluster)
        {
            // Cluster index divided by eight gives the byte that holds its bit; a cluster past the
            // end yields zero bytes.
            var startByte = (UInt64)(startCluster / BITS_IN_BYTE);
            var bytesRemaining = startByte < __BitmapSize ? __BitmapSize - startByte : 0;
            return (UInt32)(bytesRemaining > __BitmapBlockBuffer.Size ? __BitmapBlockBuffer.Size : bytesRemaining);
        }

        private Segment ReadBlock(UInt64 startCluster)
        {
            var bytes2Read = GetBytesToRead(startCluster);
            // Every call overwrites the same buffer, so a block returned earlier is no longer
            // valid after the next read.
            __Bitmap.ReadData((ulong)(startCluster / BITS_IN_BYTE), bytes2Read, __BitmapBlockBuffer);
            if (bytes2Read >= __BitmapBlockBuffer.Size) { return __BitmapBlockBuffer; }
            return __BitmapBlockBuffer.Slice(0, bytes2Read);
        }

        private Int64 GetSectorFromCluster(UInt64 cluster)
        {
            return (Int64)(Offset + cluster * __SectorsPerCluster);
        }

        private BlockOfSectors GetBlockOfSectors(UInt64 startCluster, UInt64 endCluster)
        {
            var startLba = GetSectorFromCluster(startCluster);
            // Spans whole clusters at both ends; with offset 100, 8 sectors per cluster and
            // clusters 2 to 4, the start is 116 and the count is 132 + 8 - 116 = 24.
            var nbSector = GetSectorFromCluster(endCluster) + (Int64)__SectorsPerCluster - 1 - startLba + 1;
            return new BlockOfSectors(startLba, nbSector);
        }

        private bool FindBitFrom(UInt64 startCluster, bool value, ref UInt64 position)
        {
            UInt64 nextCluster = startCluster;
            bool found = false;

            while (found == false)
            {
                UInt64 endIndex = 0;
                var block = ReadBlock(nextCluster);
                // Bit offset of the cluster inside the block's first byte, since reads start on a
                // byte boundary.
                var bitOffset = (UInt64)(nextCluster % BITS_IN_BYTE);
                found = block.FindBitFrom(bitOffset, value, ref endIndex);
                // Converts the in-block bit index back to a cluster number; this is written even
                // when nothing is found.
                position = nextCluster + endIndex - bitOffset;
                // Advances to the first cluster of the next byte-aligned block.
                nextCluster += (UInt64)(block.Size * BITS_IN_BYTE) - bitOffset;
                if (block.Size == 0) { return false; }
                if (nextCluster >= __BitmapSize * BITS_IN_BYTE) { return found; }
            }
            return true;
        }

        public BlockOfSectors FindBlockFrom(ulong startLba, bool value)
        {
            // An LBA before the partition start cannot map to a cluster.
            if (startLba < Offset) { throw new ArgumentOutOfRangeException(); }
            UInt64 nextCluster = (startLba - Offset) / __SectorsPerCluster;
            // When the start is past the bitmap or no matching bit remains, an empty block at the
            // requested LBA is returned.
            if (nextCluster >= (ulong)(__BitmapSize * BITS_IN_BYTE) || FindBitFrom(nextCluster, value, ref nextCluster) == false) { return new BlockOfSectors((long)startLba, 0); }
            UInt64 limitCluster = nextCluster;
            if (FindBitFrom(limitCluster, !value, ref limitCluster)) { return GetBlockOfSectors(nextCluster, limitCluster - 1); }
            // No opposite bit was found, so the run extends to the last cluster the bitmap covers.
            return GetBlockOfSectors(nextCluster, (UInt64)(__BitmapSize * BITS_IN_BYTE) - 1);
        }

    }
}
