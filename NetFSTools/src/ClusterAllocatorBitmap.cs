/*
 * Maps sector addresses onto a partition's allocation bitmap, to find runs of clusters in a chosen
 * state and to tell whether a single sector is occupied. CachedBitmap reads the bitmap through
 * IFileSystemBitmap one window at a time, up to 64 MiB per window. Each window starts on a byte
 * boundary and reuses one buffer. PartitionBitmapSpace turns LBAs into cluster numbers and scans
 * window after window with FindBitFrom, refilling the cache as it goes. Both classes share that
 * single window, so CachedBlock and CachedBlockStartCluster are valid only after
 * EnsureClusterCached has run for the cluster being read.
 */
using System;
using System.Linq;
using Common;

namespace NetFSTools
{
    class CachedBitmap
    {
        const ulong BITS_IN_BYTE = 8;

        private readonly IFileSystemBitmap __Bitmap;
        private readonly ulong __FullBitmapSize;
        /// <summary>
        /// Allocated once and refilled by every EnsureClusterCached call, so each new window
        /// overwrites the previous window's contents.
        /// </summary>
        private readonly Segment __BaseCachedBlock;

        public CachedBitmap(IFileSystemBitmap bitmap, ulong fullBitmapSize)
        {
            __Bitmap = bitmap;
            __FullBitmapSize = fullBitmapSize;
            // The buffer is the full bitmap when that is smaller than 64 MiB; for example, a 1 MiB
            // bitmap gets a 1 MiB buffer.
            __BaseCachedBlock = new Segment(Math.Min(64 * 1024 * 1024, fullBitmapSize));
        }

        public Segment CachedBlock { get; private set; }
        /// <summary>
        /// Stays null until the first read, so IsClusterCached returns false for every cluster
        /// before then.
        /// </summary>
        public ulong? CachedBlockStartCluster { get; private set; }
        public ulong CachedClusterCount { get; private set; }

        public bool IsClusterCached(ulong cluster)
        {
            // The cached range is half-open: from the start cluster up to, but not including,
            // start plus count.
            if (CachedBlockStartCluster != null && cluster >= CachedBlockStartCluster &&
                cluster < CachedBlockStartCluster.Value + CachedClusterCount) {
                return true;
            }

            return false;
        }

        public void EnsureClusterCached(ulong startCluster)
        {
            if (IsClusterCached(startCluster)) return;
            // Rounds down to the byte that holds the cluster's bit, so a window always begins at a
            // multiple of 8; for example, cluster 19 is in byte 2, so the window starts at cluster
            // 16.
            var startClusterByteOffset = startCluster / BITS_IN_BYTE;
            var bytesLeftInBitmap = __FullBitmapSize - startClusterByteOffset;
            if (bytesLeftInBitmap <= 0) return;

            // Near the end of the bitmap, only the bytes that remain are read, not a whole buffer.
            var toCacheLength = (uint)Math.Min(bytesLeftInBitmap, __BaseCachedBlock.Size);
            __Bitmap.ReadData(startClusterByteOffset, toCacheLength, __BaseCachedBlock);

            CachedBlockStartCluster = startClusterByteOffset * BITS_IN_BYTE;
            CachedClusterCount = toCacheLength * BITS_IN_BYTE;
            // A shorter read is exposed as a slice, so that CachedBlock.Size equals the bytes
            // actually read; FindBitFrom uses that Size to find where the next window begins.
            CachedBlock = (__BaseCachedBlock.Size == toCacheLength) ? __BaseCachedBlock : __BaseCachedBlock.Slice(0, toCacheLength);
        }
    }

    /// <summary>
    /// More universal allocator that uses $Bitmap as the source of the information about the occupied clusters
    /// </summary>
    public class PartitionBitmapSpace : IPartitionOccupiedSpace
    {
        const double BITS_IN_BYTE = 8.0;
        private readonly ulong __BitmapSize;
        private readonly ulong __SectorsPerCluster;
        private readonly CachedBitmap __CachedBitmap;

        public PartitionBitmapSpace(IFileSystemWithBitmap fileSystem)
        {
            __BitmapSize = GetBitmapSize(fileSystem);
            __CachedBitmap = new CachedBitmap(fileSystem.Bitmap, __BitmapSize);
            ClusterSpaceStartLba = fileSystem.StartSector + (ulong)fileSystem.ClusterSpaceStartSector();
            __SectorsPerCluster = fileSystem.SectorsPerCluster;
        }

        public ulong ClusterSpaceStartLba { get; }

        /// <summary>
        /// bitmap can be filled with 1s out of cluster count, so it should be limited   
        /// </summary>
        private static ulong GetBitmapSize(IFileSystemWithBitmap fileSystem) {
            var bitmapReportedSize = fileSystem.Bitmap.Size;
            // The bitmap gets one bit per cluster, rounded up to whole bytes; for example, 1000
            // sectors at 8 per cluster give 125 clusters, which is 15.625 bytes, rounded up to 16.
            var bitmapCalculatedSize = (ulong) Math.Ceiling(fileSystem.SectorCount/fileSystem.SectorsPerCluster / BITS_IN_BYTE);
            return Math.Min(bitmapReportedSize, bitmapCalculatedSize);
        }

        /// <summary>
        /// First sector of the cluster
        /// </summary>
        /// <param name="cluster">cluster number</param>
        /// <returns>first sector of the cluster</returns>
        private long GetSectorFromCluster(ulong cluster)
        {
            // For example, with the cluster space starting at LBA 2048 and 8 sectors per cluster,
            // cluster 3 begins at sector 2072.
            return (long)(ClusterSpaceStartLba + cluster*__SectorsPerCluster);
        }

        /// <summary>
        /// Transforms range of clusters to position and size of sector block
        /// </summary>
        /// <param name="startCluster">First cluster of chain</param>
        /// <param name="endCluster">Last cluster of chain</param>
        /// <returns>position on drive</returns>

        private BlockOfSectors GetBlockOfSectors(ulong startCluster, ulong endCluster)
        {
            var startSector = GetSectorFromCluster(startCluster);
            // The count runs through the last sector of endCluster. For example, with a start of
            // 2048 and 8 sectors per cluster, clusters 0 to 1 give 2056 + 8 - 1 - 2048 + 1 = 16
            // sectors.
            var sectorCount = GetSectorFromCluster(endCluster) + (long) __SectorsPerCluster - 1 - startSector + 1;
            return new BlockOfSectors(startSector, sectorCount);
        }

        /// <summary>
        /// Scans from startCluster for a bit equal to value, moving through the bitmap one cached
        /// window at a time. position receives the absolute cluster number of the bit found. The
        /// method returns false when the bitmap ends or a window comes back empty before a match.
        /// </summary>
        private bool FindBitFrom(ulong startCluster, bool value, ref ulong position)
        {
            var currentCluster = startCluster;
            var found = false;
            while (!found) {
                ulong linearPos = 0;
                __CachedBitmap.EnsureClusterCached(currentCluster);
                var cachedBlock = __CachedBitmap.CachedBlock;
                var relativeStart = currentCluster - __CachedBitmap.CachedBlockStartCluster.Value;
                found = cachedBlock.FindBitFrom(relativeStart, value, ref linearPos);
                // linearPos is an index within the cached block, so this works out to the window's
                // start plus linearPos.
                position = currentCluster + linearPos - relativeStart;
                // The next window begins just past the last cluster covered by this one.
                currentCluster = __CachedBitmap.CachedBlockStartCluster.Value + (ulong)(cachedBlock.Size * BITS_IN_BYTE);
                if (cachedBlock.Size == 0) {
                    return false;
                }

                if (currentCluster >= (ulong)(__BitmapSize * BITS_IN_BYTE)) {
                    return found;
                }
            }

            return true;
        }

        /// <summary>
        /// Finds the first run of clusters in the requested state, starting at the cluster that
        /// holds absoluteStartLba, and returns that run as sectors. If no such cluster exists
        /// before the bitmap ends, it returns a zero-length block at absoluteStartLba.
        /// </summary>
        public BlockOfSectors FindLinearBlockFrom(ulong absoluteStartLba, ClusterState state)
        {
            if (absoluteStartLba < ClusterSpaceStartLba) {
                throw new ArgumentOutOfRangeException();
            }

            // For example, LBA 2100 with a start of 2048 and 8 sectors per cluster gives (52) / 8
            // = cluster 6.
            var startCluster = (absoluteStartLba - ClusterSpaceStartLba) / __SectorsPerCluster;
            var stateToSearch = state == ClusterState.Occupied;
            var currentStartCluster = startCluster;

            if (currentStartCluster >= (ulong)(__BitmapSize * BITS_IN_BYTE) || !FindBitFrom(currentStartCluster, stateToSearch, ref currentStartCluster)) {
                return new BlockOfSectors((long)absoluteStartLba, 0);
            }

            var endCluster = currentStartCluster;
            // The run ends at the first cluster in the opposite state, so the last cluster of the
            // run is the one before it.
            var bitFoundInWholeEnd = FindBitFrom(endCluster, !stateToSearch, ref endCluster);
            if (bitFoundInWholeEnd) {
                return GetBlockOfSectors(currentStartCluster, endCluster - 1);
            }


            // No cluster in the opposite state was found, so the run reaches the last cluster the
            // bitmap covers.
            return GetBlockOfSectors(currentStartCluster, (ulong)(__BitmapSize * BITS_IN_BYTE) - 1);

        }

        public bool IsOccupiedSector(ulong lba)
        {
            // Expects lba at or after ClusterSpaceStartLba, because this method makes no
            // lower-bound check.
            var cluster = (lba - ClusterSpaceStartLba) / __SectorsPerCluster;
            __CachedBitmap.EnsureClusterCached(cluster);
            var relativeCluster = cluster - __CachedBitmap.CachedBlockStartCluster.Value;
            return __CachedBitmap.CachedBlock.BitState(relativeCluster);
        }
    }
}
