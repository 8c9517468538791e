namespace NetFSTools.APFS;

using Common;

/// <summary>
/// The container's allocation bitmap, one bit per block, set when the block is in use. Each chunk
/// has its own bitmap block; a chunk without one is all free.
/// </summary>
internal class ApfsBitmap : IFileSystemBitmap
{
    private readonly ApfsContainer __Container;
    private readonly ApfsSpaceman __Spaceman;

    internal ApfsBitmap(ApfsContainer container, ApfsSpaceman spaceman)
    {
        __Container = container;
        __Spaceman = spaceman;
    }

    public ulong Size => (__Spaceman.BlockCount + 7) / 8;

    public void ReadData(ulong startPos, uint byteCount, Segment destination)
    {
        ulong bytesPerChunk = __Spaceman.BlocksPerChunk / 8;
        ulong done = 0;
        while (done < byteCount)
        {
            var position = startPos + done;
            var inChunk = position % bytesPerChunk;
            var count = Math.Min(bytesPerChunk - inChunk, byteCount - done);
            var info = __Spaceman.GetChunkInfo(position / bytesPerChunk);
            if (info.BitmapBlockAddress == 0)
            {
                destination.FillZero(done, count);
            }
            else
            {
                var bitmapBlock = new Segment(__Container.BlockSize);
                __Container.ReadBlocks((ulong)info.BitmapBlockAddress, bitmapBlock);
                destination.FillFrom(bitmapBlock, inChunk, done, count);
            }

            done += count;
        }
    }
}
