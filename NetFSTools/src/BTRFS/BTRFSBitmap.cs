/*
 * Presents a cluster allocation bitmap for a BTRFS volume without reading any on-disk bitmap. The
 * constructor turns chunk map entries into cluster ranges. ReadData then builds bitmap bytes by
 * setting 0xff in each byte whose clusters overlap one of those ranges. Size reports the bitmap
 * length in bytes, at one bit per cluster.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using NetFSTools.BTRFS.DataStructures;

namespace NetFSTools.BTRFS
{
    internal class BTRFSBitmap : IFileSystemBitmap
    {
        private readonly ulong __SectorsPerCluster;
        private readonly ulong __SectorCount;
        /// <summary>
        /// Cluster ranges computed once in the constructor and only read afterwards by ReadData.
        /// </summary>
        private IList<(ulong First, ulong Last)> __MappedChunks;

        public BTRFSBitmap(ulong sectorsPerCluster, ulong sectorCount, IList<BTRFSChunkMap> chunks, bool onlyMetadata)
        {
            __SectorsPerCluster = sectorsPerCluster;
            __SectorCount = sectorCount;
            List<(ulong First, ulong Last)> mappedChunks = new List<(ulong First, ulong Last)>();
            foreach (BTRFSChunkMap c in chunks)
            {
                if (onlyMetadata && c.Flags == 1) // data chunk
                    continue;
                // Byte offset to 512-byte sector to cluster. For example, Physical[0] 1048576 and
                // Length 8388608 at 8 sectors per cluster give (256, 2304).
                mappedChunks.Add((c.Physical[0] / 512 / __SectorsPerCluster, (c.Physical[0] + c.Length) / 512 / __SectorsPerCluster));
            }
            // Sectors 128 to 136 are marked even when onlyMetadata is set; at 8 sectors per
            // cluster this is clusters (16, 17).
            mappedChunks.Add((128 / __SectorsPerCluster, 136 / __SectorsPerCluster)); // Also has some bits mapped
            __MappedChunks = mappedChunks;
        }

        public ulong Size
        {
            // One bit per cluster, rounded up: 1000 sectors at 8 per cluster are 125 clusters, or
            // 15.625 bytes, so 16.
            get { return (ulong)Math.Ceiling(((double)__SectorCount / (double)__SectorsPerCluster) / 8.0d); }
        }

        public void ReadData(ulong startPos, uint byteCount, Common.Segment destination)
        {
            // Find the test range
            (ulong start, ulong length) range = (startPos * 8, byteCount * 8);
            // Clamps each range to the requested bit window; ranges outside it collapse to (0, 0)
            // and are dropped by the Where below.
            var recognized = __MappedChunks.Select(it => {
                ulong first = Math.Max(it.First, range.start);
                ulong last = Math.Min(it.Last, range.start + range.length);
                return first <= last ? (first, last) : (0UL, 0UL);
            }).Where(it => it != (0UL, 0UL));

            destination.FillZero();

            foreach ((ulong First, ulong Last) mapped_chunk in recognized)
            {
                ulong start_cluster_number = mapped_chunk.First;
                ulong end_cluster_number = mapped_chunk.Last;
                // Whole bytes are set: for clusters 16..17 with startPos 0, i runs from 2 to below
                // ceil(2.125) = 3, so byte 2 (clusters 16 to 23) becomes 0xff.
                for (uint i = (uint)(start_cluster_number / 8); i < Math.Ceiling(end_cluster_number / 8.0d); i++)
                    destination.FillValue((uint)(i - startPos), 1, 0xff);
            }
        }
    }
}
