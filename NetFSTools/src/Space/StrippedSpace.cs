using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace NetFSTools.Space;

/// <summary>
/// Represents IFS volume composed from several independent spaces (spanned)
/// </summary>
internal class StrippedSpace : IClusterSpace
{
    private readonly IReadOnlyList<IClusterSpace> __Spaces;

    public StrippedSpace(IReadOnlyList<IClusterSpace> spaces)
    {
        __Spaces = spaces;

        if (spaces.Count == 0)
            throw new ArgumentException("At least one space must be provided");

        // Every space must have the same cluster size, because cluster offsets are carried across
        // spaces unchanged.
        if (spaces.Any(it => it.ClusterSize != spaces[0].ClusterSize))
            throw new ArgumentException("All spaces must have the same cluster size");

        ClusterSize = spaces[0].ClusterSize;
        // The sum is done in decimal so that adding several ulong counts cannot overflow during
        // summation.
        ClusterCount = (ulong)spaces.Sum(it => (decimal)it.ClusterCount);
    }

    #region IClusterSpace Implementation

    /// <summary>
    /// Size of Space's cluster in bytes
    /// </summary>
    public uint ClusterSize { get; }

    /// <summary>
    /// Count of Space's clusters
    /// </summary>
    public ulong ClusterCount { get; }

    /// <summary>
    /// Reads data from <see cref="IClusterSpace"/>
    /// </summary>
    /// <param name="startCluster">Cluster to start reading from</param>
    /// <param name="clusterCount">Number of clusters</param>
    /// <param name="destination">Destination buffer to save into</param>
    public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination)
    {
        var clSize = ClusterSize;
        if (destination.Size < clSize * clusterCount)
            throw new SpaceException("Invalid destination buffer size");

        var curr = startCluster;
        uint start = 0;
        while(clusterCount > 0)
        {
            // Maps a global cluster to a space plus a local offset by subtracting each earlier
            // space's count, e.g. sizes 10 and 20 map cluster 15 to offset 5 of the second space.
            ulong offset = curr;
            IClusterSpace space = default;
            for (int i = 0; i < __Spaces.Count; i++)
            {
                space = __Spaces[i];
                if (offset < space.ClusterCount) break;
                offset -= space.ClusterCount;
                if (i == __Spaces.Count - 1) throw new SpaceException("Invalid cluster index");
            }
            // A read is limited to the current space; the loop continues into the next space for
            // the rest.
            var count = (uint)Math.Min(clusterCount, space.ClusterCount - offset);
            space.ReadClusters(offset, count, destination.Slice(start));
            start += count * clSize;
            curr += count;
            clusterCount -= count;
        }
    }

    /// <summary>
    /// Writing is not supported for this space
    /// </summary>
    /// <param name="startCluster">Cluster to start writing from</param>
    /// <param name="clusterCount">Number of clusters</param>
    /// <param name="dataToWrite">Source buffer to write from</param>
    public void WriteClusters(ulong startCluster, uint clusterCount, Segment dataToWrite)
    {
        throw new NotSupportedException();
    }

    public long GetAbsoluteSector(long relativeSector)
    {
        IClusterSpace space = default;
        long n = relativeSector;
        for (int i = 0; i < __Spaces.Count; i++)
        {
            space = __Spaces[i];
            if (n < (long)space.ClusterCount) break;
            n -= (long)space.ClusterCount;
            if (i == __Spaces.Count - 1) throw new SpaceException("Invalid cluster index");
        }
        return space.GetAbsoluteSector(n);

    }
    #endregion
}
