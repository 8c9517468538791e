/*
 * Answers occupancy questions for a file system volume from its allocation bitmap, where a set bit
 * marks an occupied cluster. Sector addresses become cluster numbers relative to
 * ClusterSpaceStartLba and SectorsPerCluster. Bits are read through a CachedBitmap, which each
 * lookup first moves to the needed cluster. FindLinearBlockFrom calls FindBitFrom once for the
 * start of a run and once for its end, then turns the cluster run back into sectors.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Common;

namespace NetFSTools.Space;

public class PartitionBitmapSpace : IPartitionOccupiedSpace
{
    const double BITS_IN_BYTE = 8; //value is double because it is used with ulong getting result as double
    private readonly ulong __BitmapSize;
    private readonly ulong __SectorsPerCluster;
    private readonly ulong __ClusterCount;
    private readonly CachedBitmap __CachedBitmap;

    [SuppressMessage("ReSharper", "CompareOfFloatsByEqualityOperator")]
    public PartitionBitmapSpace(IFileSystemWithBitmap fileSystem)
    {
        __BitmapSize = GetBitmapSize(fileSystem);
        __CachedBitmap = new CachedBitmap(fileSystem.Bitmap, __BitmapSize);
        ClusterSpaceStartLba = fileSystem.StartSector + (ulong)fileSystem.ClusterSpaceStartSector();
        __SectorsPerCluster = fileSystem.SectorsPerCluster;
        // The cluster count is the smaller of the bitmap's bit count and the number of clusters
        // that fit after the cluster area start.
        __ClusterCount = Math.Min(__BitmapSize * 8, (fileSystem.SectorCount - (ulong)fileSystem.ClusterSpaceStartSector()) / __SectorsPerCluster);
    }

    public ulong ClusterSpaceStartLba { get; }

    static ulong GetBitmapSize(IFileSystemWithBitmap fileSystem)
    {
        var fromFile = fileSystem.Bitmap.Size;
        // The number of bytes needed for one bit per cluster, rounded up: 125 clusters give
        // 15.625, so 16 bytes.
        var fromFs = (ulong)Math.Ceiling(fileSystem.SectorCount / fileSystem.SectorsPerCluster / BITS_IN_BYTE);
        return Math.Min(fromFile, fromFs);
    }

    long GetSectorFromCluster(ulong cluster)
    {
        return (long)(ClusterSpaceStartLba + (cluster * __SectorsPerCluster));
    }

    BlockOfSectors GetBlockOfSectors(ulong startCluster, ulong endCluster)
    {
        var start = GetSectorFromCluster(startCluster);
        // The length runs from the first sector of startCluster to the last sector of endCluster.
        // With start LBA 100, 8 sectors per cluster and clusters 2 to 4, start is 116 and length
        // is 132 + 8 - 1 - 116 + 1 = 24.
        var length = GetSectorFromCluster(endCluster) + (long)__SectorsPerCluster - 1 - start + 1;
        return new BlockOfSectors(start, length);
    }

    bool FindBitFrom(ulong startCluster, bool value, ref ulong position)
    {
        var globalPos = startCluster;
        var found = false;

        while (!found)
        {
            ulong subPosition = 0;

            __CachedBitmap.EnsureClusterCached(globalPos); //ensure cluster is within cache
            var cachedBlock = __CachedBitmap.CachedBlock;
            //block specific pos
            var blockPos = globalPos - __CachedBitmap.CachedBlockStartCluster!.Value; 
            
            found = cachedBlock.FindBitFrom(blockPos, value, ref subPosition);
            // globalPos - blockPos is the window's first cluster, so this turns subPosition into a
            // cluster number for the whole volume.
            position = globalPos + subPosition - blockPos;

            // Moves to the cluster just past the current window, so the next pass loads the
            // following window.
            globalPos += (ulong)(cachedBlock.Size * BITS_IN_BYTE) - blockPos;

            if (cachedBlock.Size == 0)
                return false;

            if (globalPos >= __BitmapSize * BITS_IN_BYTE)
                return found;
        }

        return true;
    }

    public BlockOfSectors FindLinearBlockFrom(ulong absoluteStartLba, ClusterState state)
    {
        if (absoluteStartLba < ClusterSpaceStartLba)
            throw new ArgumentOutOfRangeException();

        // The LBA is rounded down to its cluster; the returned block starts at the first cluster
        // in the requested state from there, which may lie later.
        var fsStartCluster = (absoluteStartLba - ClusterSpaceStartLba) / __SectorsPerCluster;
        var lookforValue = state == ClusterState.Occupied;
        var position = fsStartCluster;

        // A start beyond the bitmap, or no matching bit, yields an empty block at the requested
        // LBA.
        if (position >= (ulong)(__BitmapSize * BITS_IN_BYTE) || !FindBitFrom(position, lookforValue, ref position))
            return new BlockOfSectors((long)absoluteStartLba, 0);

        var endCluster = position;
        // The run ends just before the first bit in the opposite state; if none is found, it runs
        // to the volume's last cluster (the bits that pad the bitmap's last byte lie beyond it).
        if (FindBitFrom(endCluster, !lookforValue, ref endCluster))
            return GetBlockOfSectors(position, endCluster - 1);

        return GetBlockOfSectors(position, __ClusterCount - 1);
    }

    public bool IsOccupiedSector(ulong lba)
    {
        // Sectors before the cluster area count as free.
        if (lba < ClusterSpaceStartLba)
            return false;

        var cluster = (lba - ClusterSpaceStartLba) / __SectorsPerCluster;

        __CachedBitmap.EnsureClusterCached(cluster);
        var blockCluster = cluster - __CachedBitmap.CachedBlockStartCluster!.Value;
        return __CachedBitmap.CachedBlock.BitState(blockCluster);
    }

    public ulong GetOccupiedSectors()
    {
        ulong count = 0;
        var lastCluster = __BitmapSize * 8;
        var increment = __SectorsPerCluster;
        var cachedBitmap = __CachedBitmap;

        for (ulong position = 0; position < lastCluster; position++)
        {
            // The cache reloads only when position leaves the current window, so this ascending
            // scan reads each window once.
            cachedBitmap.EnsureClusterCached(position); //ensure cluster is within cache
            var blockPos = position - cachedBitmap.CachedBlockStartCluster!.Value; //block specific pos
            if (cachedBitmap.CachedBlock.BitState(blockPos)) count++;
        }
        // Set bits are scaled to sectors: 3 set bits with 8 sectors per cluster give 24.
        return count * increment;
    }
}
