/*
 * Translates BTRFS logical byte addresses into clusters of the underlying space, and itself serves
 * as a cluster space so that tree blocks can be read by logical cluster number. Chunk maps are
 * keyed by logical start. They are seeded from the superblock's system chunk array and extended
 * through AddMapChunk. Only the first stripe's physical offset is used.
 */
using System.Runtime.InteropServices;
using Common;
using NetFSTools.BTRFS.DataStructures;

namespace NetFSTools.BTRFS.Tree
{
  internal class MappingTree : IClusterSpace
  {
    private readonly IClusterSpace __Space;
    private readonly SortedDictionary<UInt64, BTRFSChunkMap> __BTree;

    public UInt32 ClusterSize => this.__Space.ClusterSize;

    public UInt64 ClusterCount => this.__Space.ClusterCount;

    public MappingTree(Segment sysChunkArray, IClusterSpace space)
    {
      this.__Space = space;
      this.__BTree = new SortedDictionary<UInt64, BTRFSChunkMap>();
      ReadSysChunkArray(sysChunkArray);
    }

    public List<BTRFSChunkMap> GetChunks()
    {
      return this.__BTree.Select(chunk => chunk.Value).ToList();
    }

    private void ReadSysChunkArray(Segment sysChunkArray)
    {
      Int32 curOffset = 0;

      // Each record is a key followed by a chunk and its stripes. Parsing stops when fewer bytes
      // than a key remain or when a key is not a chunk item, and it advances by chunk.Size, which
      // is 48 bytes plus one stripe size per stripe.
      while (curOffset < (Int64)sysChunkArray.Size)
      {
        if ((Int64)curOffset + BTRFSConstants.BTRFS_KEY_SIZE > (Int64)sysChunkArray.Size)
        {
          break;
        }

        BTRFSKey key = Marshal.PtrToStructure<BTRFSKey>(sysChunkArray.Data + curOffset);
        curOffset += BTRFSConstants.BTRFS_KEY_SIZE;

        if (key.Type != BTRFSConstants.BTRFS_CHUNK_ITEM_KEY)
        {
          break;
        }

        BTRFSChunk chunk = ReadChunkItem(sysChunkArray, (UInt32)curOffset);
        curOffset += chunk.Size;
        AddMapChunk(key, chunk);
      }
    }

    private BTRFSChunk ReadChunkItem(Segment sysChunkArray, UInt32 curOffset)
    {
      return new BTRFSChunk(sysChunkArray.Slice(curOffset));
    }

    public void AddMapChunk(BTRFSKey key, BTRFSChunk chunk)
    {

      BTRFSChunkMap chunkMap = new BTRFSChunkMap(key.Offset, chunk.Length, chunk.StripeLen, chunk.Type, chunk.SubStripes, chunk.NumStripes, chunk.Stripes.Select(stripe => stripe.Offset).ToArray());

      // The first chunk added for a logical address is kept, and later ones with the same address
      // are ignored.
      if (!this.__BTree.ContainsKey(chunkMap.Logical)){
        this.__BTree.Add(chunkMap.Logical, chunkMap);
      }
    }

    public void ReadClusters(UInt64 startCluster, UInt32 clusterCount, Segment destination)
    {
      // For example, with 4096-byte clusters and a chunk at logical 1,048,576 mapped to physical
      // 2,097,152, start cluster 300 is logical 1,228,800, offset 180,224, physical byte
      // 2,277,376, which is cluster 556. A zero Length leaves destination untouched.
      var logical = startCluster * ClusterSize;
      var chunkMap = FindChunkMap(logical);
      if (chunkMap.Length != 0)
      {
        var offset = logical - chunkMap.Logical;
        var cluster_nr = (chunkMap.Physical[0] + offset) / ClusterSize;
        // The count is capped at the clusters left in the underlying space.
        var sizeToCopy = Math.Min(clusterCount, (UInt32)(ClusterCount - cluster_nr));

        __Space.ReadClusters(cluster_nr, sizeToCopy, destination);
      }
    }

    public void WriteClusters(UInt64 startCluster, UInt32 clusterCount, Segment dataToWrite)
    {
      throw new NotSupportedException();
    }

    public UInt64 LogicalBytenrToCluster(UInt64 logical)
    {
      BTRFSChunkMap chunkMap = FindChunkMap(logical);
      if (logical >= chunkMap.Logical && logical < (chunkMap.Logical + chunkMap.Length))
      {
        var offset = logical - chunkMap.Logical;
        return (chunkMap.Physical[0] + offset) / this.ClusterSize;
      }
      // An address outside every chunk maps to cluster 0.
      return 0;
    }

    /// <summary>
    /// Scans chunks in ascending logical order. If none covers the address, it returns an all-zero
    /// map whose Physical array is null.
    /// </summary>
    private BTRFSChunkMap FindChunkMap(UInt64 logical)
    {
      foreach (var chunkPair in __BTree)
      {
        var chunk = chunkPair.Value;
        if (logical >= chunk.Logical && logical < (chunk.Logical + chunk.Length))
        {
          return chunk;
        }
      }

      return new BTRFSChunkMap(0, 0, 0, 0, 0, 0, null);
    }

    public Int64 GetAbsoluteSector(Int64 relativeSector)
    {
      return __Space.GetAbsoluteSector((Int64)LogicalBytenrToCluster((UInt64)relativeSector * this.ClusterSize));
    }
  }
}
