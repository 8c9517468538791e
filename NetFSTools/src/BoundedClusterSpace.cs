using System;

using Common;

namespace NetFSTools
{
    /// <summary>
    /// 
    /// Represents a bounded space, that is part of a one big IClusterSpace.
    /// </summary>
    public sealed class BoundedClusterSpace : IClusterSpace
    {

        #region Construction & destruction

        /// <summary>
        /// Creates an instance of the bounded space.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="startCluster"></param>
        /// <param name="clusterCount"></param>
        /// <param name="createCache"></param>
        /// <param name="cacheClusterSize">The size of a cluster in the cache, in bytes.
        /// It MUST NOT be smaller than the cluster size of the target space, but may
        /// be larger.</param>
        public BoundedClusterSpace(IClusterSpace target, ulong startCluster, ulong clusterCount, bool createCache = false, uint cacheClusterSize = 512)
        {
            // Bounds are checked against the parent in clusters: a range of zero clusters, or one
            // ending past the parent's last cluster, is rejected. For example, with a parent of
            // 100 clusters, start 90 and count 10 is accepted, but count 11 is not.
            if (startCluster + clusterCount > target.ClusterCount || clusterCount == 0)
            {
                throw new System.InvalidOperationException(Str.Get("BoundedClusterSpace_InvalidClusterBounds"));
            } //-- if invalid bounds
            // The parent is kept by reference, so every read or write is forwarded to it shifted
            // by __StartCluster.
            __Target = target;
            __StartCluster = startCluster;
            ClusterCount = clusterCount;
            if (createCache)
            {
                // The cache is only created on request; without it, reads always go straight to
                // the parent.
                __Cache = new ClustersCache(cacheClusterSize);
            }
        }
        #endregion

        #region Impl: IClusterSpace
        #region Properties
        /// <summary>
        ///
        /// The size of a space cluster. This is a natural number
        /// that is 2 taken to the power of something.
        /// </summary>
        public uint ClusterSize => __Target.ClusterSize;

        /// <summary>
        /// The size of the whole space, in clusters.
        /// </summary>
        public ulong ClusterCount { get; }

        #endregion

        #region Methods
        /// <summary>
        /// Reads clusters from this bounded space counting the startCluster
        /// from the start of this space (not the parent space).
        /// </summary>
        /// <param name="startCluster">The starting cluster to read from.</param>
        /// <param name="clusterCount">The number of clusters to read.</param>
        /// <param name="destination">The segment to store the result in.</param>
        /// <param name="useCache">Whether to use internal cache (if any).</param>
        public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination, bool useCache)
        {
            // Parameters are checked against this space's own ClusterCount, so a read cannot reach
            // parent clusters beyond the bounded range.
            SpaceException.AssertParameters(this, startCluster, clusterCount, destination);
            if (useCache && __Cache != null)
            {
                // The cache receives the parent-relative cluster number and reads through __Target
                // on a miss; for example, local cluster 5 with __StartCluster 1000 becomes parent
                // cluster 1005.
                __Cache.Read(startCluster + __StartCluster, clusterCount, __Target, destination);
            } //-- if using cache
            else
            {
                __Target.ReadClusters(startCluster + __StartCluster, clusterCount, destination, useCache);
            } //-- else
        } //-- ReadClusters

        public void WriteClusters(ulong startCluster, uint clusterCount, Segment dataToWrite)
        {
            SpaceException.AssertParameters(this, startCluster, clusterCount, dataToWrite);
            // Writes always bypass the cache, so anything already cached for these clusters keeps
            // its old content.
            __Target.WriteClusters(startCluster + __StartCluster, clusterCount, dataToWrite);
        } //-- WriteClusters
        #endregion

        #endregion

        #region Implementation
        private readonly ClustersCache __Cache;
        private readonly ulong __StartCluster;
        private readonly IClusterSpace __Target;
        #endregion
    }
}
