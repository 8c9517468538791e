/*
 * Reads node-size tree blocks from a cluster space, here MappingTree, so addresses are logical.
 * Blocks are cached in a dictionary keyed by start address. ReedTreeBlock returns hits under a
 * lock and stores new blocks only when asked to, while ReadData copies byte ranges through
 * uncached block reads.
 */
using System;
using System.Collections.Generic;
using NetFSTools.BTRFS.DataStructures;
using NetFSTools.Space;
using Common;

namespace NetFSTools.BTRFS.Tree
{
  internal class CacheTree
  {

    private const Int32 CACHE_TREE_SIZE = 20 * 1024 * 1024;

    private readonly UInt32 __NodeSize;
    public readonly IClusterSpace Space;
    private UInt64 __CacheSize = 0;
    private readonly Dictionary<UInt64, ExtentBuffer> __BTree;

    public CacheTree(UInt32 nodeSize, IClusterSpace space)
    {
      this.__NodeSize = nodeSize;
      this.Space = space;
      this.__BTree = new Dictionary<UInt64, ExtentBuffer>();
    }

    private ExtentBuffer? LookupExtentBuffer(UInt64 bytenr)
    {
      return this.__BTree.TryGetValue(bytenr, out ExtentBuffer buffer) ? buffer : default;
    }

    public ExtentBuffer ReedTreeBlock(UInt64 bytenr, Boolean putInCache)
    {
      lock (this)
      {
        var existingEb = LookupExtentBuffer(bytenr);
        if (existingEb != null && existingEb.Start == bytenr)
        {
          return existingEb;
        }

        var newEb = AllocNewExtentBuffer(bytenr, this.__NodeSize);

        if (putInCache)
        {
          this.__BTree.Add(newEb.Start, newEb);
          IncreaseCacheSize();
        }

        return newEb;
      }
    }

    private ExtentBuffer AllocNewExtentBuffer(UInt64 bytenr, UInt32 blocksize)
    {

      Segment block = new Segment(blocksize);

      // The byte address is divided by the cluster size, so it has to be cluster-aligned to start
      // at the block.
      this.Space.ReadClusters(bytenr / this.Space.ClusterSize, blocksize / this.Space.ClusterSize, block);

      return new ExtentBuffer(bytenr, blocksize, block, this);
    }

    public UInt64 ReadData(UInt64 bytenr, UInt64 offset, UInt64 count, Segment dst)
    {
      UInt32 read = 0;
      while (read < count)
      {
        ExtentBuffer eb = this.ReedTreeBlock(bytenr + offset + read, false);

        // Each pass reads a block at the current address and copies from the remainder of that
        // address modulo the cluster size, up to the block's end or the bytes still wanted,
        // whichever is smaller.
        UInt32 eb_offset = (UInt32)((bytenr + offset + read) % this.Space.ClusterSize);
        UInt32 read_size = (UInt32)Math.Min(count - read, eb.Data.Size - eb_offset);

        dst.FillFrom(eb.Data, eb_offset, read, read_size);

        read += read_size;
      }

      return read;
    }

    private void IncreaseCacheSize()
    {
      this.__CacheSize += this.__NodeSize;

      // 20 MiB is 20,971,520 bytes. With 16384-byte nodes, the whole cache is dropped on the
      // 1280th insert and then refills from empty.
      if (this.__CacheSize >= CACHE_TREE_SIZE)
      {
        this.__BTree.Clear();
        this.__CacheSize = 0;
      }
    }
  }
}
