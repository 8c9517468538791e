using Common;

namespace NetFSTools
{
  /// <summary>
  /// Implements ILinearSpace on top of IClusterSpace
  /// </summary>
  public sealed class ClusterLinearizer : ILinearSpace
  {
    private readonly ClustersCache __ClustersCache;

    private readonly IClusterSpace __Target;

    private readonly Segment __TemporaryBuffer;

    private readonly ulong __SizeLimit = ulong.MaxValue;

    public ClusterLinearizer(IClusterSpace target, CacheMethod cacheMethod = CacheMethod.NoCaching)
    {
      this.__Target = target;
      // The temporary buffer holds one cluster, which matches the cache item size, so
      // single-cluster reads go through the cache.
      this.__TemporaryBuffer = new Segment(target.ClusterSize);
      this.__ClustersCache = new ClustersCache(target.ClusterSize, cacheMethod);
    }

    public ClusterLinearizer(IClusterSpace target, ulong sizeLimit)
    {
      this.__Target = target;
      this.__SizeLimit = sizeLimit;
      this.__TemporaryBuffer = new Segment(target.ClusterSize);
      // Size-limited linearizers never cache.
      this.__ClustersCache = new ClustersCache(target.ClusterSize, CacheMethod.NoCaching);
    }

    public ulong Size
    {
      get
      {
        if (this.__SizeLimit != ulong.MaxValue)
        {
          return this.__SizeLimit;
        }
        return this.__Target.ClusterCount * this.__Target.ClusterSize;
      }
    }

    internal void ClearCache()
    {
      this.__ClustersCache.ClearCache();
    }

    public void ReadData(ulong startPosition, uint bytesCount, Segment destination)
    {
      SpaceException.AssertParameters(this, startPosition, bytesCount, destination);

      uint clusterSize = this.__Target.ClusterSize;

      //position by clusters and by bytes in cluster
      ulong startCluster = startPosition / clusterSize;
      //Note that even if no full clusters need to be read, the code will return at least 1 cluster
      //And we need to be sure that allocated space is enough
      uint fullClusters = bytesCount / clusterSize;
      // Reads below one cluster still fetch a whole cluster into the temporary buffer.
      if (fullClusters == 0)
      {
        fullClusters = 1;
      }
      uint clusterOffset = (uint)(startPosition % clusterSize);

      //Special case - all reads less than cluster size
      if (bytesCount < (clusterSize - clusterOffset))
      {
        this.__ClustersCache.Read(startCluster, fullClusters, this.__Target, this.__TemporaryBuffer);
        destination.FillFrom(this.__TemporaryBuffer, clusterOffset, 0, bytesCount);
        return;
      }

      //Continue reading if read length is not less than cluster size
      uint destOffset = 0;
      //first read cluster only if offset position is not cluster aligned
      if (clusterOffset != 0)
      {
        this.__ClustersCache.Read(startCluster, 1, this.__Target, this.__TemporaryBuffer);
        uint partFillSize = clusterSize - clusterOffset;
        destination.FillFrom(this.__TemporaryBuffer, clusterOffset, destOffset, partFillSize);
        destOffset += partFillSize;
        bytesCount -= partFillSize;
        startCluster++;
      }

      uint midClusters = bytesCount / clusterSize;
      uint endBytes = bytesCount % clusterSize;
      //now read full clusters
      if (midClusters != 0)
      {
        // Whole clusters are read directly into the destination, skipping the cache and the
        // temporary buffer.
        this.__Target.ReadClusters(startCluster, midClusters, new Segment(destination, destOffset), true);
        destOffset += clusterSize * midClusters;
      }
      if (endBytes == 0)
      {
        return;
      }
      //read remainder - clusterOffset + bytesCount < clusterSize
      this.__ClustersCache.Read(startCluster + midClusters, 1, this.__Target, this.__TemporaryBuffer);
      destination.FillFrom(this.__TemporaryBuffer, 0, destOffset, endBytes);
      return;
    }
  }
}
