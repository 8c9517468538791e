using System;
using System.Linq;


namespace NetFSTools
{
    /// <summary>
    /// A space that caches lines by locality.
    /// </summary>
    public class CachedSpace : Common.IClusterSpace
    {

        #region Construction & Desctruction
        /// <summary>
        /// Constructs a 'CachedSpace' object.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="lineBits">How many bytes are in a cache item.</param>
        /// <param name="maxCacheLines"></param>
        public CachedSpace(Common.IClusterSpace target, int lineBits, uint maxCacheLines)
        {
            __Target = target;

            __LineBits = lineBits;
            // lineBits counts clusters, not bytes: with lineBits 4 a line holds 16 clusters and
            // __LineMask is 15, so cluster 37 lies on line 2 at position 5.
            __LineMask = (1u << __LineBits) - 1;
            __ClustersPerLine = 1u << __LineBits;

            __MaxCacheLines = maxCacheLines;
            
            CacheHits = 0;
            CacheMiss = 0;

            // Allocate the cache
            var lineSize = target.ClusterSize * __ClustersPerLine;
            __Lines = new CacheItem[maxCacheLines];
            for (int i = 0; i < maxCacheLines; i++)
            {
                // A new line has AccessCounter 0, which marks it as empty, and LastAccessTime
                // MinValue, so empty lines are picked before used ones during eviction.
                __Lines[i] = new CacheItem(lineSize);
            } //-- for
        } //-- CachedSpace
        #endregion

        #region Impl: IClusterSpace
        #region Properties

        public UInt64 CacheHits { get; private set; }

        public UInt64 CacheMiss { get; private set; }

        /// <summary>
        ///
        /// This returns the cluster size of the target object.
        /// </summary>
        public UInt32 ClusterSize
        {
            get
            {
                return __Target.ClusterSize;
            }
        }
        /// <summary>
        ///
        /// This returns the cluster count of the target object.
        /// </summary>
        public UInt64 ClusterCount
        {
            get
            {
                return __Target.ClusterCount;
            }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Reads sequential clusters from the target object.
        /// </summary>
        /// <param name="startCluster">Where to start the read op.</param>
        /// <param name="clusterCount">Number of clusters to read.</param>
        /// <param name="destination">Where to store the data read.</param>
        public void ReadClusters(ulong startCluster, uint clusterCount, Common.Segment destination, Boolean useCache)
        {
            Common.SpaceException.AssertParameters(this, startCluster, clusterCount, destination);
            UInt32 clusterSize = ClusterSize;
            UInt32 segDest = 0;
            // Each pass copies at most the rest of one line, so a read that spans lines loops once
            // per line touched.
            while (clusterCount > 0)
            {
                // Determine on which line the starting cluster lies, and verify if it's on the cache
                ulong desiredLine = startCluster >> __LineBits;
                int lineOnCache = -1;
                for (int i = 0; i < __MaxCacheLines; i++)
                {
                    // AccessCounter 0 marks an empty or failed line; without this check, an unused
                    // line's default ClusterLineId 0 would falsely match line 0.
                    if (__Lines[i].ClusterLineId == desiredLine && __Lines[i].AccessCounter != 0)
                    {
                        lineOnCache = i;
                        break;
                    } //-- if
                } //-- for
                // We get here with lineOnCache < 0 if the desired cluster is not in the cache
                // This code will load it in that case
                while (true)
                {
                    if (lineOnCache >= 0)
                    {
                        CacheHits += 1;
                        // Ok, found the line on the cache, now determine how many clusters from that line
                        // we can copy at once, and do that
                        UInt32 srcClust   = (UInt32)(startCluster & __LineMask);
                        UInt32 clusterOnsegDestOp = (UInt32)clusterCount;
                        if (clusterOnsegDestOp + srcClust > __ClustersPerLine)
                        {
                            clusterOnsegDestOp = __ClustersPerLine - srcClust;
                        } //-- if
                        UInt32 byteOffset = srcClust * clusterSize;
                        UInt32 byteCount = clusterOnsegDestOp * clusterSize;
                        // segDest advances in bytes across passes, so every chunk lands right
                        // after the previous one in the destination.
                        destination.FillFrom(__Lines[lineOnCache].LineData, byteOffset, segDest, byteCount);
                        segDest  += byteCount;
                        startCluster += clusterOnsegDestOp;
                        clusterCount -= clusterOnsegDestOp;
                        __Lines[lineOnCache].AccessCounter  += 1;
                        __Lines[lineOnCache].LastAccessTime = DateTime.Now;
                        break;
                    } //-- if line is on cache
                    // If we get here then we gotta read the target line into our cache
                    CacheMiss += 1;
                    // Determine which cache line we can replace
                    lineOnCache = 0;
                    DateTime lastAccessTime = __Lines[lineOnCache].LastAccessTime;
                    for (int i = 0; i < __MaxCacheLines; i++)
                    {
                        if (__Lines[i].LastAccessTime < lastAccessTime)
                        {
                            lineOnCache = i;
                            lastAccessTime = __Lines[i].LastAccessTime;
                        } //-- if
                    } //-- for: i
                    // Now, read the target cluster line from the target in __Cache
                    // Precautions for read crossing the EOF
                    try 
                    {
                        UInt64 clustersOnsegDestOp;
                        // The last line of the target may be shorter than a full line; only the
                        // clusters that exist are read. For example, with 100 clusters and 16 per
                        // line, line 6 reads 4 clusters, starting at cluster 96.
                        if (__Target.ClusterCount < (startCluster + __ClustersPerLine))
                        {
                            clustersOnsegDestOp = __Target.ClusterCount - (desiredLine << __LineBits);
                        }
                        else
                        {
                            clustersOnsegDestOp = __ClustersPerLine;
                        }
                        UInt32 bytes2Read = (UInt32)(clustersOnsegDestOp * __Target.ClusterSize);
                        ulong desiredLineFirstCluster = (desiredLine << __LineBits);
                        if (__Lines[lineOnCache].LineData.Size < bytes2Read)
                        {
                            // A line's buffer is replaced only when it is too small and is never
                            // shrunk.
                            __Lines[lineOnCache].LineData = new Common.Segment(bytes2Read);
                        } //-- if
                        __Target.ReadClusters(desiredLineFirstCluster, (UInt32)clustersOnsegDestOp, __Lines[lineOnCache].LineData, useCache);
                    } // try
                    catch
                    {
                        // If loading fails, the slot is marked empty so a half-filled line can
                        // never be found as a hit; the exception still reaches the caller.
                        __Lines[lineOnCache].AccessCounter = 0;
                        throw;
                    } //-- catch
                    // The line is published only after a successful read. Looping back then takes
                    // the hit path, which counts one hit, so the hit counter is lowered here
                    // first; a miss ends up counted as a miss only.
                    __Lines[lineOnCache].AccessCounter = 1;
                    __Lines[lineOnCache].ClusterLineId = desiredLine;
                    // Deadly reverse jump
                    CacheHits -= 1;
                    // No need to keep looking, let's hijack code from cache hit, but this time use lineOnCache instead
                    // of i to ... aaarrrggghhhh ... optimize cache
                } // while inside cache line read isn't finished
            } //-- while we got clusters to read
        } //-- ReadClusters
        
        public void WriteClusters(UInt64 startCluster, UInt32 clusterCount, Common.Segment dataToWrite)
        {
            throw new Exception("Not Implemented");
        } //-- WriteClusters
        #endregion
        #endregion

        #region Implementation
        /// <summary>
        /// One cache line: AccessCounter 0 means the slot holds no valid data, and LastAccessTime
        /// drives eviction.
        /// </summary>
        private struct CacheItem
        {
            public UInt64 AccessCounter;
            public DateTime LastAccessTime;  
            public UInt64 ClusterLineId;
            public Common.Segment LineData;

            public CacheItem(UInt32 lineSize)
            {
                AccessCounter = 0;
                LastAccessTime = DateTime.MinValue;
                ClusterLineId = 0;
                LineData = new Common.Segment(lineSize);
            } //-- CacheItem
        } //-- CacheItem: struct
        private Common.IClusterSpace __Target;
        private Int32 __LineBits;
        private UInt32 __LineMask;
        private UInt32 __ClustersPerLine;
        private UInt32 __MaxCacheLines;
        CacheItem[] __Lines;
        #endregion
    }
}
