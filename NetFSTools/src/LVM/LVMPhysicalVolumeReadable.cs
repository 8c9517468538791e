using Common;
using NetFSTools.LVM.Structures;

namespace NetFSTools.LVM
{
    /// <summary>
    /// The extents of one physical volume: its space from the first extent (pe_start) on, so
    /// that extent n starts at sector n * ExtentSizeInSectors.
    /// </summary>
    internal class LVMPhysicalVolumeReadable : IClusterSpace
    {
        readonly IClusterSpace __Space;

        public PhysicalVolume PhysicalVolume { get; }
        public ulong ExtentSizeInSectors { get; }

        public LVMPhysicalVolumeReadable(IClusterSpace space, ulong extentSizeInSectors, PhysicalVolume physicalVolume)
        {
            __Space = space;
            ExtentSizeInSectors = extentSizeInSectors;
            PhysicalVolume = physicalVolume;
        }

        public uint ClusterSize => __Space.ClusterSize;
        public ulong ClusterCount => PhysicalVolume.ExtentCount * ExtentSizeInSectors;

        public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination)
        {
            SpaceException.AssertParameters(this, startCluster, clusterCount, destination);
            __Space.ReadClusters(PhysicalVolume.StartExtentInSectors + startCluster, clusterCount, destination);
        }

        public void WriteClusters(ulong startCluster, uint clusterCount, Segment source) => throw new System.NotImplementedException();
        public long GetAbsoluteSector(long sector) => __Space.GetAbsoluteSector((long)PhysicalVolume.StartExtentInSectors + sector);
    }
}
