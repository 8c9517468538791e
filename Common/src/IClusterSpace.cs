namespace Common
{
    /// <summary>
    /// A space read and written in whole clusters.
    /// </summary>
    public interface IClusterSpace
    {
        uint ClusterSize { get; }

        ulong ClusterCount { get; }

        void ReadClusters(ulong startCluster, uint clusterCount, Segment destination);

        void WriteClusters(ulong startCluster, uint clusterCount, Segment source);

        /// <summary>
        /// The sector of the underlying device that holds <paramref name="sector"/> of this space.
        /// </summary>
        long GetAbsoluteSector(long sector);
    }
}

namespace Common
{
    public static class ClusterSpaceExtensions
    {
        /// <summary>
        /// The form that cache layers call: a space of this interface keeps no cache of its own,
        /// so <paramref name="useCache"/> changes nothing.
        /// </summary>
        public static void ReadClusters(this IClusterSpace space, ulong startCluster, uint clusterCount, Segment destination, bool useCache) =>
            space.ReadClusters(startCluster, clusterCount, destination);
    }
}
