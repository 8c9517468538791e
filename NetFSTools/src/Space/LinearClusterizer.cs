using System;
using Common;

namespace NetFSTools.Space
{
    /// <summary>
    /// This is an <see cref="IClusterSpace"/> implementation that wraps around an existing 
    /// physical <see cref="ILinearSpace"/> and calculates a virtual <see cref="IClusterSpace"/>
    /// equivalent to support filesystem on top of the <see cref="ILinearSpace"/>. A cluster size
    /// must be specified and the total space in the existing <see cref="ILinearSpace"/> is partitioned
    /// into clusters of the given size.
    /// </summary>
    public class LinearClusterizer : IClusterSpace
    {
        private uint __ClusterSize;
        private ILinearSpace __Target;

        public LinearClusterizer(ILinearSpace target, uint clusterSize)
        {
            __Target = target;
            __ClusterSize = clusterSize;
        }

        #region IClusterSpace Members
        /// <summary>
        /// The size of a cluster in the space expressed as a byte size.
        /// </summary>
        public uint ClusterSize => __ClusterSize;

        /// <summary>
        /// The number of clusters available in the space.
        /// </summary>
        public ulong ClusterCount => __Target.Size / __ClusterSize;

        /// <summary>
        /// Reads the given clusters from the underlying <see cref="ILinearSpace"/>
        /// and retrieves a <see cref="Segment"/>.
        /// </summary>
        /// <param name="startCluster">The value of the starting cluster.</param>
        /// <param name="clusterCount">Number of clusters to read.</param>
        /// <param name="destination">Output segment where read data will be copied to.</param>
        public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination)
        {
            SpaceException.AssertParameters(this, startCluster, clusterCount, destination);
            // Clusters map to byte offsets by multiplication. Cluster 3 of size 4096 starts at
            // byte 12288.
            __Target.ReadData(startCluster * __ClusterSize, clusterCount * __ClusterSize, destination);
        }

        /// <summary>
        /// Writes the given clusters onto the underlying <see cref="IClusterSpace"/>.
        /// </summary>
        /// <param name="startCluster">The value of the starting cluster.</param>
        /// <param name="clusterCount">Number of clusters to write.</param>
        /// <param name="dataToWrite">Input segment of the data to write.</param>
        public void WriteClusters(ulong startCluster, uint clusterCount, Segment dataToWrite)
        {
            throw new Exception("Not implemented");
        }

        /// <summary>
        /// Converts from space's relative sector number to an underlying hardware disk's relative sector.
        /// </summary>
        /// <param name="relativeSector">A relative sector value.</param>
        /// <returns>Absolute sector on the real underlying disk</returns>
        /// <remarks>Absolute sector numbers may be negative on system-reserved partitions</remarks>
        public long GetAbsoluteSector(long relativeSector)
        {
            // The relative value is scaled by the cluster size into a byte value for
            // GetAbsoluteByte.
            return __Target.GetAbsoluteByte(relativeSector * ClusterSize);
        }
        #endregion
    }
}
