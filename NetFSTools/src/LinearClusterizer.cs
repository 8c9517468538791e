/*
 * Divides a byte-addressed linear space into clusters of a caller-chosen size and turns cluster
 * numbers into byte offsets for reads.
 */
using System;

using Common;

namespace NetFSTools
{
    /// <summary>
    ///
    /// Assumes a linear space chopped in clusters of arbitrary size.
    /// </summary>
    public class LinearClusterizer : IClusterSpace
    {
        #region Construction & Desctruction
        public LinearClusterizer(ILinearSpace target, uint clusterSize)
        {
            __Target = target;
            // A zero cluster size is not rejected here; ClusterCount would then divide by zero.
            __ClusterSize = clusterSize;
        } //-- LinearClusterizer
        #endregion

        #region Impl: IClusterSpace
        #region Properties
        public uint ClusterSize
        {
            get { return __ClusterSize; }
        }
        public ulong ClusterCount
        {
            // Integer division drops a trailing partial cluster: a 10000-byte target with
            // 4096-byte clusters gives 2 clusters.
            get { return __Target.Size / __ClusterSize; }
        }
        #endregion
        #region Methods
        public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination, bool useCache)
        {
            SpaceException.AssertParameters(this, startCluster, clusterCount, destination);
            // Offset and length are cluster numbers times the cluster size: start 3 and count 2
            // with 512-byte clusters read 1024 bytes from byte 1536.
            __Target.ReadData(startCluster * __ClusterSize, clusterCount * __ClusterSize, destination);
        } //-- ReadClusters

        public void WriteClusters(ulong startCluster, uint clusterCount, Segment dataToWrite)
        {
            throw new Exception("Not implemented");
        } //-- WriteClusters
        #endregion
        #endregion

        #region Implementation
        private uint __ClusterSize;
        private ILinearSpace __Target;
        #endregion
    }
}
