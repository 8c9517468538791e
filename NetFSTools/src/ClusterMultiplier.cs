/*
 * Presents a cluster space whose clusters each span a fixed number of consecutive target clusters.
 * Size, count and positions are scaled by the multiplier, and every read or write goes straight on
 * to the target.
 */
namespace NetFSTools
{
    public class ClusterMultiplier : Common.IClusterSpace
    {
        #region Construction & Destruction
        public ClusterMultiplier(Common.IClusterSpace target, uint multiplier)
        {
            __Target = target;
            __Multiplier = multiplier;
        } //-- ClusterMultiplier
        #endregion

        #region Impl: IClusterSpace
        #region Properties
        public uint ClusterSize
        {
            get { return __Target.ClusterSize * __Multiplier; }
        }//-- ClusterSize
        public ulong ClusterCount
        {
            // Integer division drops a trailing partial group: with 1001 target clusters and a
            // multiplier of 4, ClusterCount is 250.
            get { return __Target.ClusterCount / __Multiplier; }
        }//-- ClusterCount
        #endregion
        #region Methods
        public void ReadClusters(ulong startCluster, uint clusterCount, Common.Segment destination, bool useCache)
        {
            Common.SpaceException.AssertParameters(this, startCluster, clusterCount, destination);
            // Bounds are checked against this space first, then start and count are scaled:
            // clusters 3..4 with a multiplier of 8 become target clusters 24..39.
            __Target.ReadClusters(startCluster * __Multiplier, clusterCount * __Multiplier, destination, useCache);
        } //-- ReadClusters
        public void WriteClusters(ulong startCluster, uint clusterCount, Common.Segment dataToWrite)
        {
            Common.SpaceException.AssertParameters(this, startCluster, clusterCount, dataToWrite);
            __Target.WriteClusters(startCluster * __Multiplier, clusterCount * __Multiplier, dataToWrite);
        } //-- WriteClusters
        #endregion
        #endregion

        #region Implementation
        private Common.IClusterSpace __Target;
        private uint __Multiplier;
        #endregion
    } //-- ClusterMultiplier
}
