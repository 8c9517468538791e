/*
 * Follows a file's cluster chain through the first FAT copy and collects the visited cluster
 * numbers in a set. FAT sectors are read into one reusable buffer, and each entry is decoded as
 * 12, 16 or 32 bits. The walk stops at an end value, at zero, at a cluster already seen, or at an
 * entry that would run past the buffer. An abort token, checked before, during and after the walk,
 * empties the set. Chain reads lazily while the set is empty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Common;

namespace NetFSTools.FAT
{
  public class FATChain
  {
    private FATFileSystem __FS;
    private uint __StartCluster;
    private HashSet<uint> __Chain;

    public FATChain(FATFileSystem fs, uint startCluster)
    {
      __FS = fs ?? throw new ArgumentNullException("FATChain.FATFileSystem");
      __StartCluster = startCluster;
      __Chain = new HashSet<uint>();
    }

    public HashSet<uint> Chain
    {
      get
      {
        if (__Chain.Count == 0)
          ReadClustersChain(new FSFileAbortToken());
        return __Chain;
      }
    }

    // ReSharper disable once IdentifierTypo
    public FATFileSystem FileSystem => __FS;

    public void ReadClustersChain(FSFileAbortToken abortHelper)
    {
      if (abortHelper.IsAborted)
      {
        __Chain = new HashSet<uint>(); // Обнуляем
        return;
      }

      IClusterSpace space = __FS.Space;
      uint fatOffset = __FS.SystemData.ReservedSectorsCount;

      uint cluster = __StartCluster;
      uint prevOffset = uint.MaxValue;
      // A FAT12 entry can straddle two sectors.
      uint fatSectors = __FS.SystemData.FATEntrySize == 12 ? 2u : 1u;
      Segment fatCluster = new Segment(space.ClusterSize * fatSectors);
      // The Contains test ends the walk when a damaged FAT points back into the chain, so it
      // cannot cycle forever.
      while (!IsLastCluster(cluster) && !__Chain.Contains(cluster))
      {
        if (abortHelper.IsAborted)
        {
          __Chain = new HashSet<uint>(); // Обнуляем
          return;
        }

        // A non-FAT32 root directory has no chain, so every number from the start cluster up to
        // StartDataSector - 1 is added as one block.
        if (__FS.SystemData.FATType != FATType.FAT32 && __FS.SystemData.RootClusterNumber == __StartCluster)
        {
          for (uint idx = 0; idx < __FS.SystemData.StartDataSector - cluster; idx++)
            __Chain.Add(cluster + idx);
          break;
        }

        __Chain.Add(cluster);
        // offset is the FAT sector that holds the entry and index is its byte within that sector.
        // For FAT16 cluster 300 with 512-byte sectors, bit 4800 gives sector 1, byte 88.
        uint offset = cluster * __FS.SystemData.FATEntrySize / (uint)(__FS.SystemData.BytesPerSector * 8);
        uint index = ((cluster * __FS.SystemData.FATEntrySize) % (uint)(__FS.SystemData.BytesPerSector * 8)) / 8;
        if ((ulong)index + (ulong)(__FS.SystemData.FATEntrySize / 8) > fatCluster.Size)
          break;
        // Consecutive entries in the same sector reuse the buffer, so the sector is not read
        // again.
        if (prevOffset != offset)
        {
          space.ReadClusters(fatOffset + offset, fatSectors, fatCluster);
          prevOffset = offset;
        }
        if (__FS.SystemData.FATEntrySize == 32)
        {
          cluster = (uint)Marshal.ReadInt32(fatCluster.Data, (int)(index));
        }
        if (__FS.SystemData.FATEntrySize == 12)
        {
          ushort pair = (ushort)Marshal.ReadInt16(fatCluster.Data, (int)(index));
          // A FAT12 entry takes 1.5 bytes. Cluster 5 starts at bit 60, so bytes 7 and 8 are read,
          // and because 5 is odd the upper 12 bits of the pair are taken.
          cluster = (cluster & 1) == 1 ? (uint)(pair >> 4) : (uint)(pair & 0xFFF);
        }
        if (__FS.SystemData.FATEntrySize == 16)
        {
          cluster = (ushort)Marshal.ReadInt16(fatCluster.Data, (int)(index));
        }
      }

      // Проверяем признак прерывания
      if (abortHelper.IsAborted)
      {
        __Chain = new HashSet<uint>(); // Обнуляем
      }
    }

    private bool IsLastCluster(uint clusterNo)
    {
      // Zero and anything at or above MaxClusterNumber end the chain.
      return clusterNo >= __FS.SystemData.MaxClusterNumber || clusterNo <= 0;
    }
  }
}
