/*
 * Presents a file's clusters as one continuous cluster space. It builds an extent list from
 * virtual cluster numbers to clusters of an underlying space, then hands every read, write and
 * size query to a MappedClusterSpace over that list. One constructor follows a FAT chain cluster
 * by cluster; the other assumes a single contiguous run sized from a byte length. The list is also
 * exposed for callers that need the raw mapping.
 */
using System;

using Common;

using NetFSTools.Space;

namespace NetFSTools.FAT
{
  public class FATClusterSpace : IClusterSpace
  {
    private readonly MappedClusterSpace __MappedClusterSpace;
    private readonly FATFileSystem __FS;

    public FATClusterSpace(IClusterSpace space, FATChain chain)
    {
      if (space == null)
        throw new ArgumentNullException($"FATClusterSpace.ICusterSpace {space}");
      if (chain == null)
        throw new ArgumentNullException($"FATClusterSpace.FATChain {chain}");
      ExtentList extentList = new ExtentList();
      __FS = chain.FileSystem;
      ulong vcn = 0;
      // When the target is the file system's data space, chain entries are shifted down by 2, so
      // FAT cluster 2 maps to cluster 0 of that space.
      uint offsetFAT12H16 = (uint)(space.Equals(__FS.DataSpace) ? 2 : 0);
      foreach (uint cluster in chain.Chain)
        extentList.AddMapping(vcn++, cluster - offsetFAT12H16, 1);
      __MappedClusterSpace = new MappedClusterSpace(space, extentList);
      ExtentList = extentList;
    }

    public FATClusterSpace(IClusterSpace space, FATFileSystem fileSystem, uint firstCluster, ulong fileSize)
    {
      if (space == null)
        throw new ArgumentNullException($"FATClusterSpace.ICusterSpace {space}");
      __FS = fileSystem ?? throw new ArgumentNullException($"FATClusterSpace.FATChain {fileSystem}");
      ExtentList extentList = new ExtentList();
      // The byte length is rounded up to whole clusters: 5000 bytes with 4096-byte clusters gives
      // 1 + 1 = 2.
      ulong clusterCount = fileSize / __FS.SystemData.BytesPerCluster;
      clusterCount += (ulong)(fileSize % __FS.SystemData.BytesPerCluster == 0 ? 0 : 1);
      // Проверяем выделенный кусок на реальный выход за пределы тома
      if (firstCluster + clusterCount > space.ClusterCount)
      {
        ulong inVirt = (firstCluster + clusterCount) - space.ClusterCount;
        if(firstCluster < space.ClusterCount)
        {
          clusterCount = space.ClusterCount - firstCluster;
          extentList.AddMapping(0, FATFileSystem.GetRealClusterNumber(firstCluster), clusterCount);
          extentList.AddMapping(extentList.HighestVcn + 1, ExtentList.NONE_CLUSTER, inVirt);
        }
      }
      else if (clusterCount > 0)
        extentList.AddMapping(0, FATFileSystem.GetRealClusterNumber(firstCluster), clusterCount);

      __MappedClusterSpace = new MappedClusterSpace(space, extentList);
      ExtentList = extentList;
    }

    public ExtentList ExtentList { get; }

    public uint ClusterSize => __MappedClusterSpace.ClusterSize;

    public ulong ClusterCount => __MappedClusterSpace.ClusterCount;

    public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination) =>
      __MappedClusterSpace.ReadClusters(startCluster, clusterCount, destination);

    public void WriteClusters(ulong startCluster, uint clusterCount, Segment dataToWrite) =>
      __MappedClusterSpace.WriteClusters(startCluster, clusterCount, dataToWrite);

    public long GetAbsoluteSector(long relativeSector) => __MappedClusterSpace.GetAbsoluteSector(relativeSector);
  }
}
