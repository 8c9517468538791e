using System;
using Common;

namespace NetFSTools.Space
{
    /// <summary>
    /// Wraps around an existing <see cref="IClusterSpace"/> introducing an on-demand read cache of the space.
    /// </summary>
    /// <remarks>Operation is thread safe.</remarks>
    public class CachedSpace : IClusterSpace
    {
        /// <summary>
        /// One cache line holds 2^lineBits consecutive clusters, starting at cluster ClusterLineId
        /// &lt;&lt; lineBits. An AccessCounter of 0 marks the line as holding no valid data.
        /// </summary>
        private struct CacheItem
        {
            public ulong AccessCounter;
            public DateTime LastAccessTime;
            public ulong ClusterLineId;
            public Segment LineData;

            public CacheItem(uint lineSize)
            {
                AccessCounter = 0;
                LastAccessTime = DateTime.MinValue;
                ClusterLineId = 0;
                LineData = new Segment(lineSize);
            }
        }

        private readonly IClusterSpace __Target;
        private readonly int __LineBits;
        private readonly uint __LineMask;
        private readonly uint __ClustersPerLine;
        private readonly uint __MaxCacheLines;
        private readonly CacheItem[] __Lines;
        private readonly object __Sync = new object();

        public ulong CacheHits { get; private set; }

        public ulong CacheMiss { get; private set; }

        public CachedSpace(IClusterSpace target, int lineBits, uint maxCacheLines)
        {
            __Target = target;
            __LineBits = lineBits;
            // With lineBits 4, the mask is 15 and a line holds 16 clusters.
            __LineMask = (1U << __LineBits) - 1U;
            __ClustersPerLine = 1U << __LineBits;
            __MaxCacheLines = maxCacheLines;
            CacheHits = 0;
            CacheMiss = 0;
            // With 4096-byte clusters and lineBits 4, each line buffer is 65536 bytes.
            uint lineSize = target.ClusterSize * __ClustersPerLine;
            __Lines = new CacheItem[maxCacheLines];
            for (int i = 0; i < maxCacheLines; i++)
            {
                __Lines[i] = new CacheItem(lineSize);
            }
        }

        #region IClusterSpace Members
        /// <summary>
        /// The size of a cluster in the space expressed as a byte size.
        /// </summary>
        public uint ClusterSize => __Target.ClusterSize;

        /// <summary>
        /// The number of clusters available in the space.
        /// </summary>
        public ulong ClusterCount => __Target.ClusterCount;

        /// <summary>
        /// Reads the given clusters from the underlying <see cref="IClusterSpace"/>
        /// and retrieves a <see cref="Segment"/>.
        /// </summary>
        /// <param name="startCluster">The value of the starting cluster.</param>
        /// <param name="clusterCount">Number of clusters to read.</param>
        /// <param name="destination">Output segment where read data will be copied to.</param>
        public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination)
        {
            SpaceException.AssertParameters(this, startCluster, clusterCount, destination);
            uint clusterSize = ClusterSize;
            uint destIdx = 0;
            // The whole read holds the lock, so lines, hit counts and miss counts change together
            // for concurrent callers.
            lock (__Sync)
            {
                while (clusterCount > 0)
                {
                    var lineId = startCluster >> __LineBits;
                    int line = -1;
                    // first find if cluster is in cache
                    for (int i = 0; i < __MaxCacheLines; i++)
                    {
                        if (__Lines[i].ClusterLineId == lineId && __Lines[i].AccessCounter > 0)
                        {
                            line = i;
                            break;
                        }
                    }

                    // retry until found
                    while (true)
                    {
                        if (line >= 0)
                        {
                            // found, get them
                            CacheHits++;
                            // Position inside the line: 37 & 15 = 5.
                            uint iniCluster = (uint)startCluster & __LineMask;
                            uint cl = clusterCount;
                            // The copy stops at the end of the line, and the outer loop serves the
                            // rest. Starting at 5 with 20 clusters wanted copies 11 now.
                            if (iniCluster + cl > __ClustersPerLine)
                            {
                                cl = (__ClustersPerLine - iniCluster);
                            }

                            uint offset = iniCluster * clusterSize;
                            uint bytes = cl * clusterSize;
                            destination.FillFrom(__Lines[line].LineData, offset, destIdx, bytes);
                            destIdx += bytes;
                            startCluster += cl;
                            clusterCount -= cl;
                            __Lines[line].AccessCounter++;
                            __Lines[line].LastAccessTime = DateTime.Now;
                            break;
                        }

                        // not found
                        CacheMiss++;

                        // find lru
                        line = 0;
                        // The oldest LastAccessTime is evicted. Lines never used keep
                        // DateTime.MinValue, so they are filled first.
                        var lru = __Lines[line].LastAccessTime;
                        for (int i = 0; i < __MaxCacheLines; i++)
                        {
                            if (__Lines[i].LastAccessTime < lru)
                            {
                                line = i;
                                lru = __Lines[i].LastAccessTime;
                            }
                        }

                        try
                        {
                            // A line near the end of the target is filled only up to the target's
                            // last cluster.
                            ulong cl = __Target.ClusterCount >= startCluster + __ClustersPerLine
                                ? __ClustersPerLine
                                : __Target.ClusterCount - (lineId << __LineBits);
                            uint bytes = (uint)(cl * __Target.ClusterSize);
                            // invalidate line
                            if (__Lines[line].LineData.Size < bytes)
                            {
                                // The line buffer grows when needed and is never shrunk.
                                __Lines[line].LineData = new Segment(bytes);
                            }

                            __Target.ReadClusters(lineId << __LineBits, (uint)cl, __Lines[line].LineData);
                        }
                        catch (Exception)
                        {
                            // something happened while reading
                            __Lines[line].AccessCounter = 0;
                            // A failed fill leaves the line invalid, so its partial data is never
                            // served. The exception reaches the caller.
                            throw;
                        }

                        // mark line as valid
                        __Lines[line].AccessCounter = 1;
                        // The retry loop now finds this line and copies from it.
                        __Lines[line].ClusterLineId = lineId;
                        // The retry pass counts a hit. This cancels it, so the access counts only
                        // as a miss.
                        CacheHits--;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the given clusters onto the underlying <see cref="IClusterSpace"/>.
        /// </summary>
        /// <param name="startCluster">The value of the starting cluster.</param>
        /// <param name="clusterCount">Number of clusters to write.</param>
        /// <param name="dataToWrite">Input segment of the data to write.</param>
        public void WriteClusters(ulong startCluster, uint clusterCount, Segment dataToWrite)
        {
            throw new Exception("Not Implemented");
        }

        /// <summary>
        /// Converts from space's relative sector number to an underlying hardware disk's relative sector.
        /// </summary>
        /// <param name="relativeSector">A relative sector value.</param>
        /// <returns>Absolute sector on the real underlying disk</returns>
        /// <remarks>Absolute sector numbers may be negative on system-reserved partitions</remarks>
        public long GetAbsoluteSector(long relativeSector)
        {
            return __Target.GetAbsoluteSector(relativeSector);
        }
        #endregion
    }
}
