/*
 * Serves cluster reads through a per-instance view of the process-wide MemoryCache.Default, with
 * entries of one fixed item size. Reads that are not exactly one item long, or made with
 * NoCaching, go straight to the target. On a miss, the run of consecutive uncached items after the
 * start is read in one call, capped at 2 MB. Every item from that read is stored with a
 * five-minute sliding expiration, and the first is returned. A static counter gives each instance
 * its own key prefix, and one lock per instance serialises cached reads and trimming.
 */
using System;
using System.Globalization;
using System.Runtime.Caching;
using Common;

namespace NetFSTools
{
  /// <summary>
  /// Reads clusters and caches them in memory.
  /// </summary>
  public sealed class ClustersCache
  {
    private const int MAX_SIZE_TO_READ = 2 * 1024 * 1024;//2MB

    private static readonly object __DotNetCachePartitionCounterLock = new object();
    /// <summary>
    /// Incremented under the static lock, so every instance gets a distinct key prefix in the
    /// shared MemoryCache.Default.
    /// </summary>
    private static uint __DotNetCachePartitionCounter;

    private readonly object __CacheLocker = new object();
    private readonly MemoryCache __Cache;
    private readonly uint __CacheItemSize;
    private readonly uint __CachePartition;
    private readonly CacheItemPolicy __CachePolicy;
    private readonly ulong __MaxItemsPerRead;
    private readonly CacheMethod __Method;

    public ClustersCache(uint cacheItemSize, CacheMethod method)
    {
      this.__CacheItemSize = cacheItemSize;
      this.__Method = method;
      // For example an item size of 4096 bytes allows 2097152 / 4096 = 512 items per read.
      this.__MaxItemsPerRead = MAX_SIZE_TO_READ / cacheItemSize;
      this.__Cache = MemoryCache.Default;
      // An entry is evicted after five minutes without access.
      this.__CachePolicy = new CacheItemPolicy { SlidingExpiration = new TimeSpan(0, 5, 0) };
      lock (__DotNetCachePartitionCounterLock)
      {
        this.__CachePartition = __DotNetCachePartitionCounter;
        __DotNetCachePartitionCounter++;
      }
    }

    private void AddToCache(Segment segment, ulong clusterNumber)
    {
      string clusterKey = this.GetCacheKey(clusterNumber);
      // An existing entry is kept rather than replaced.
      if (this.__Cache[clusterKey] != null)
      {
        return;
      }

      this.__Cache.Set(clusterKey, segment, this.__CachePolicy);
    }

    private Segment ReadCache(ulong clusterNumber)
    {
      if (this.__Method == CacheMethod.NoCaching)
      {
        return null;
      }

      string clusterKey = this.GetCacheKey(clusterNumber);

      Segment res = this.__Cache[clusterKey] as Segment;
      return res;
    }

    private string GetCacheKey(ulong clusterNumber)
    {
      // For example prefix 3 and cluster 1024 give the key "3_1024".
      return this.__CachePartition + "_" + clusterNumber.ToString(CultureInfo.InvariantCulture);
    }

    private ulong GetUnreadBlocksInRow(ulong startCluster)
    {
      switch (this.__Method)
      {
        case CacheMethod.DotNetCache:
          // Counts consecutive positions without a cache entry, stepping by one; the result is the
          // index of the first cached one, or the full cap if none is cached.
          for (ulong i = startCluster; i < this.__MaxItemsPerRead + startCluster; i++)
          {
            if (this.ReadCache(i) != null)
            {
              return i - startCluster;
            }
          }
          return this.__MaxItemsPerRead;
        case CacheMethod.NoCaching:
          return 0;
        default:
          throw new NotImplementedException(string.Format("Not implemented caching method: {0}", this.__Method));
      }
    }

    public void Read(ulong startCluster, uint clusterCount, IClusterSpace target, Segment buffer)
    {
      if (target == null)
      {
        throw new ArgumentNullException("target");
      }
      if (buffer == null)
      {
        throw new ArgumentNullException("buffer");
      }
      if (clusterCount == 0)
      {
        throw new ArgumentException("clusterCount == 0");
      }
      // Only a request of exactly one item takes the cached path; for example 512-byte clusters
      // and a 4096-byte item need clusterCount 8.
      if (this.__Method == CacheMethod.NoCaching || this.__CacheItemSize != (clusterCount * target.ClusterSize))
      {
        target.ReadClusters(startCluster, clusterCount, buffer, false);
        return;
      }

      lock (this.__CacheLocker)
      {
        if (buffer.Size < this.__CacheItemSize)
        {
          throw new ArgumentException("buffer.Size < __CacheItemSize : " + buffer.Size.ToString());
        }

        //try reading from cache
        Segment fc = this.ReadCache(startCluster);
        if (fc == null)
        {
          //not found - we should read from disk
          uint unreadClusters = (uint)this.GetUnreadBlocksInRow(startCluster);
          ulong leftStartClusters = (target.ClusterCount - startCluster) / this.__CacheItemSize;
          // The number of items to read is capped by this value, which is forced to at least 1.
          if (leftStartClusters <= 0)
          {
            leftStartClusters = 1;
          }

          //limit items to read by clusters left in target
          if (unreadClusters > leftStartClusters)
          {
            unreadClusters = (uint)leftStartClusters;
          }

          //read items
          Segment readAll = new Segment(unreadClusters * this.__CacheItemSize);
          uint clustersPerItem = this.__CacheItemSize / target.ClusterSize;
          uint clustersToRead = unreadClusters * clustersPerItem;
          //read up to maximum allowed - takes too long to read big volumes
          target.ReadClusters(startCluster, clustersToRead, readAll, false);

          //extract items from read data and fill cache
          for (ulong i = 0; i < unreadClusters; i++)
          {
            // Each part is a slice of readAll at offset i * item size and is stored under cluster
            // startCluster + i * clustersPerItem.
            Segment part = new Segment(readAll, (uint)(i * this.__CacheItemSize), this.__CacheItemSize);
            if (i == 0)
            {
              //clone first item
              fc = (Segment)part.Clone();
            }
            this.AddToCache(part, startCluster + (i * clustersPerItem));
          }
        }

        //return cached item or cached item clone
        if (fc != null)
        {
          // Copies one item size from the item; the size check above ensures buffer is at
          // least as large as the item.
          buffer.FillFrom(fc, 0, 0, this.__CacheItemSize);
        }
        else
        {
          throw new InvalidOperationException("Probably a bug");
        }
      }
    }    

    public void ClearCache()
    {
      if (this.__Method == CacheMethod.NoCaching)
      {
        return;
      }
      lock (this.__CacheLocker)
      {
        // Trim(100) asks the whole shared MemoryCache.Default, not only this instance's keys, to
        // drop its entries; GC.Collect then forces a full collection.
        this.__Cache.Trim(100);
      }
      GC.Collect();
    }
  }
}
