/*
 * Exposes virtual clusters as a cluster space by translating each virtual cluster number through
 * an extent list onto clusters of a target space. ReadClusters walks a request extent by extent.
 * It reads mapped runs through the overridable ReadClustersInternal and zero-fills runs tagged
 * NONE_CLUSTER. Writing is refused.
 */
using Common;

namespace NetFSTools.Space;

public class MappedClusterSpace : IClusterSpace
{
    private readonly IClusterSpace __Target;

    public MappedClusterSpace(IClusterSpace target, ExtentList mapping)
    {
        __Target = target;
        Mapping = mapping;
    }

    public ExtentList Mapping { get; }

    public uint ClusterSize => __Target.ClusterSize;

    /// <summary>
    /// Counts from cluster 0 up to the highest mapped VCN, so unmapped gaps below it are included
    /// in the count.
    /// </summary>
    public ulong ClusterCount => Mapping.HighestVcn + 1;

    /// <summary>
    /// Override can make inside reading customizations
    /// </summary>
    protected virtual void ReadClustersInternal(ulong startCluster, Extent currentExtent, uint clusterCount, Segment destination)
    {
        __Target.ReadClusters(startCluster, clusterCount, destination);
    }

    public virtual void ReadClusters(ulong startCluster, uint clusterCount, Segment destination)
    {
        uint clusterSize = ClusterSize;

        // The whole destination size is checked once up front, because each extent step writes at
        // a growing offset into it.
        if (destination.Size < clusterSize * clusterCount)
            throw new SpaceException("Invalid destination buffer size");

        ulong vcn = startCluster;

        uint offset = 0;

        while(clusterCount > 0)
        {
            int idx = Mapping.MappingIndexFor(vcn);

            if (idx < 0)
                throw new SpaceException("Access error on mapping space: " + startCluster.ToString());

            Extent e = Mapping[idx];

            ulong clustersToRead = e.Length;

            if (clustersToRead > clusterCount)
                clustersToRead = clusterCount;

            // Offset in this extent
            ulong remains = vcn - e.Vcn;

            // Clamps the run to what is left of this extent after the starting VCN. With an extent
            // at Vcn 10, Length 5 and a read from VCN 12 for 10 clusters, the run is first min(5,
            // 10) = 5, then cut to 5 - 2 = 3. The next pass starts at VCN 15 with 7 clusters left.
            if (remains + clustersToRead > e.Length)
                clustersToRead = e.Length - remains;

            uint bytesToRead = (uint)clustersToRead * clusterSize;

            if (e.Tag == ExtentList.NONE_CLUSTER)
            {
                destination.FillZero(offset, bytesToRead);
            }
            else
            {
                // Tag holds the target cluster of the extent's first VCN, so adding the in-extent
                // offset gives the target cluster for vcn. In the example above this is Tag + 2.
                ReadClustersInternal(e.Tag + remains, e, (uint)clustersToRead, destination.Slice(offset));
            }

            offset += bytesToRead;
            clusterCount -= (uint)clustersToRead;

            vcn += clustersToRead;
        }
    }

    public void WriteClusters(ulong startCluster, uint clusterCount, Segment dataToWrite)
    {
        throw new System.NotSupportedException("Writing is not supported on mapping space");
    }
    public long GetAbsoluteSector(long relativeSector)
    {
        return __Target.GetAbsoluteSector(relativeSector);
    }
}
