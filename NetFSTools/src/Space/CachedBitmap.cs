/*
 * Keeps one window of a file system allocation bitmap in memory, one bit per cluster, so that
 * nearby lookups avoid repeated reads. Callers run EnsureClusterCached for a cluster before they
 * read CachedBlock. It reloads the window only when the cluster lies outside it. The window holds
 * at most 64 MiB of bitmap, or the whole bitmap if that is smaller, and the same base buffer is
 * refilled on each load.
 */
using System;
using Common;

namespace NetFSTools.Space;

//some lookups are for near clusters (due to clustered lookup method), so gain from cache is POSSIBLE
//maximum cache size is 64Mb, if bitmap size is less, bitmap size is used 
internal class CachedBitmap
{
    const ulong BITS_IN_BYTE = 8;
    private readonly IFileSystemBitmap __Bitmap;
    private readonly ulong __FullBitmapSize;
    private readonly Segment __BaseCachedBlock;

    public CachedBitmap(IFileSystemBitmap bitmap, ulong fullBitmapSize)
    {
        __Bitmap = bitmap;
        __FullBitmapSize = fullBitmapSize;
        __BaseCachedBlock = new Segment(Math.Min(64u*1024*1024, fullBitmapSize));
    }

    public Segment CachedBlock { get; private set; }
    public ulong? CachedBlockStartCluster { get; private set; }
    public ulong CachedClusterCount { get; private set; }

    public bool IsClusterCached(ulong cluster)
    {
        return CachedBlockStartCluster.HasValue
            && cluster >= CachedBlockStartCluster.Value
            && cluster < CachedBlockStartCluster.Value + CachedClusterCount;
    }

    public void EnsureClusterCached(ulong startCluster)
    {
        if (IsClusterCached(startCluster))
            return ;
        var bitmapByte = startCluster / BITS_IN_BYTE;
        var bitmapRemainingBytes = __FullBitmapSize - bitmapByte;
        if (bitmapRemainingBytes <= 0)
            return ;

        var bytesToCache = (uint)Math.Min(bitmapRemainingBytes, __BaseCachedBlock.Size);
        
        __Bitmap.ReadData(bitmapByte, bytesToCache, __BaseCachedBlock);
        // The window starts at the byte that holds the cluster, so its first cluster is rounded
        // down to a multiple of 8: cluster 21 gives byte 2 and start cluster 16.
        CachedBlockStartCluster = bitmapByte * BITS_IN_BYTE;
        CachedClusterCount = bytesToCache * BITS_IN_BYTE;
        CachedBlock = __BaseCachedBlock.Size == bytesToCache ? __BaseCachedBlock : __BaseCachedBlock.Slice(0, bytesToCache);
    }
}
