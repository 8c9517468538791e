using System;
using Common;

namespace NetFSTools.Space
{
    /// <summary>
    /// This is an <see cref="IClusterSpace"/> implementation that wraps around an existing 
    /// physical <see cref="IClusterSpace"/> and adds management for the boundaries of the space.
    /// Effectively only exposing a section of the space of the given target <see cref="IClusterSpace"/>. 
    /// Attempts to access clusters outside the exposed sections throw <see cref="SpaceException"/>.
    /// </summary>
    public sealed class BoundedClusterSpace : IClusterSpace
    {
        /// <summary>
        /// Offset of the window in target clusters. It is added to every cluster number passed
        /// through to the target.
        /// </summary>
        private readonly ulong __StartCluster;
        private readonly IClusterSpace __Target;

        #region Constructor
        /// <summary>
        /// Creates a bounded view over a section of the target space.
        /// </summary>
        /// <param name="target">The <see cref="IClusterSpace"/> target that will be bound with given cluster range</param>
        /// <param name="startCluster">The number of the start cluster</param>
        /// <param name="clusterCount">The number of clusters in the new space</param>
        /// <exception cref="InvalidOperationException">If the bounds exceed target clusters or cluster count is 0.</exception>
        public BoundedClusterSpace(IClusterSpace target, ulong startCluster, ulong clusterCount)
        {
            // Rejects empty windows and windows that end past the target's last cluster. For
            // example, with a target of 100 clusters and start 90, a count of 10 is accepted and a
            // count of 11 throws.
            if (startCluster + clusterCount > target.ClusterCount || clusterCount == 0)
            {
                throw new InvalidOperationException(Str.Get("BoundedClusterSpace_InvalidClusterBounds"));
            }

            __Target = target;
            __StartCluster = startCluster;
            ClusterCount = clusterCount;
        }
        #endregion

        #region IClusterSpace Members
        /// <summary>
        /// The size of a cluster in the space expressed as a byte size.
        /// </summary>
        public uint ClusterSize => __Target.ClusterSize;

        /// <summary>
        /// The number of clusters available in the space.
        /// </summary>
        public ulong ClusterCount { get; }

        /// <summary>
        /// Reads the given clusters from the underlying <see cref="IClusterSpace"/>
        /// and return a <see cref="Segment"/>.
        /// </summary>
        /// <param name="startCluster">The value of the starting cluster.</param>
        /// <param name="clusterCount">Number of clusters to read.</param>
        /// <param name="destination">Output segment where read data will be copied to.</param>
        public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination)
        {
            // Parameters are checked against this bounded space, before the offset is added.
            SpaceException.AssertParameters(this, startCluster, clusterCount, destination);
            // Relative cluster 5 in a window starting at 90 reads target cluster 95.
            __Target.ReadClusters(startCluster + __StartCluster, clusterCount, destination);
        }

        /// <summary>
        /// Writes the given clusters onto the underlying <see cref="IClusterSpace"/>.
        /// </summary>
        /// <param name="startCluster">The value of the starting cluster.</param>
        /// <param name="clusterCount">Number of clusters to write.</param>
        /// <param name="dataToWrite">Input segment of the data to write.</param>
        public void WriteClusters(ulong startCluster, uint clusterCount, Segment dataToWrite)
        {
            SpaceException.AssertParameters(this, startCluster, clusterCount, dataToWrite);
            // Same translation as for reads: the window start is added to the relative cluster.
            __Target.WriteClusters(startCluster + __StartCluster, clusterCount, dataToWrite);
        }

        /// <summary>
        /// Converts from space's relative sector number to an underlying hardware disk's relative sector.
        /// </summary>
        /// <param name="relativeSector">A relative sector value.</param>
        /// <returns>Absolute sector on the real underlying disk</returns>
        /// <remarks>Absolute sector numbers may be negative on system-reserved partitions</remarks>
        public long GetAbsoluteSector(long relativeSector)
        {
            // The window start is added to the relative value before the target maps it.
            return __Target.GetAbsoluteSector((long)__StartCluster + relativeSector);
        }
        #endregion
    }
}
