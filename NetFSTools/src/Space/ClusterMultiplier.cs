using Common;

namespace NetFSTools.Space
{
    /// <summary>
    /// Wraps around an existing <see cref="IClusterSpace"/> interpreting the cluster size as a multiplier.
    /// This allows to fake the space with and exposes a different cluster size.
    /// The original cluster size must be a multiple of the given cluster size. 
    /// </summary>
    /// <remarks>Operation is thread safe.</remarks>
    public class ClusterMultiplier : IClusterSpace
    {
        private readonly IClusterSpace __Target;
        /// <summary>
        /// Number of target clusters that make up one exposed cluster.
        /// </summary>
        private readonly uint __Multiplier;

        /// <summary>
        /// Constructs an instance of a <see cref="IClusterSpace"/>.
        /// </summary>
        /// <param name="target">The target cluster space that will have its cluster size multiplied</param>
        /// <param name="multiplier">The multiplier which will be multipled by the target cluster space</param>
        public ClusterMultiplier(IClusterSpace target, uint multiplier)
        {
            __Target = target;
            __Multiplier = multiplier;
        }

        #region IClusterSpace Members
        /// <summary>
        /// The size of a cluster in the space expressed as a byte size.
        /// </summary>
        public uint ClusterSize => __Target.ClusterSize * __Multiplier;

        /// <summary>
        /// The number of clusters available in the space.
        /// </summary>
        public ulong ClusterCount => __Target.ClusterCount / __Multiplier;

        /// <summary>
        /// Reads the given clusters from the underlying <see cref="IClusterSpace"/>
        /// and return a <see cref="Segment"/>.
        /// </summary>
        /// <param name="startCluster">The value of the starting cluster.</param>
        /// <param name="clusterCount">Number of clusters to read.</param>
        /// <param name="destination">Output segment where read data will be copied to.</param>
        public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination)
        {
            SpaceException.AssertParameters(this, startCluster, clusterCount, destination);
            // With multiplier 8, reading clusters 3 and 4 reads 16 target clusters starting at 24.
            __Target.ReadClusters(startCluster * __Multiplier, clusterCount * __Multiplier, destination);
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
            // Same scaling as for reads.
            __Target.WriteClusters(startCluster * __Multiplier, clusterCount * __Multiplier, dataToWrite);
        }

        /// <summary>
        /// Converts from space's relative sector number to an underlying hardware disk's relative sector.
        /// </summary>
        /// <param name="relativeSector">A relative sector value.</param>
        /// <returns>Absolute sector on the real underlying disk</returns>
        /// <remarks>Absolute sector numbers may be negative on system-reserved partitions</remarks>
        public long GetAbsoluteSector(long relativeSector)
        {
            // The relative value is scaled by the multiplier before the target maps it.
            return __Target.GetAbsoluteSector(relativeSector * __Multiplier);
            
        }
        #endregion
    }
}
