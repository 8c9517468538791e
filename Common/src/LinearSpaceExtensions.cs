/*
 * Reads an ILinearSpace lazily in consecutive blocks, each into a segment taken from the given
 * pool, and yields that segment with the count of bytes filled.
 */
using System;
using System.Collections.Generic;

using Common.Pools;

namespace Common
{
    public static class LinearSpaceExtensions
    {
        public static IEnumerable<(Segment, uint)> ReadByBlocks(this ILinearSpace space, uint blockSize, ObjectPoolExtended<Segment> segmentPool)
        {
            ulong spaceSize = space.Size;

            ulong offset = 0;

            while (offset < spaceSize)
            {
                Segment dataBuffer = segmentPool.Allocate();
                // The last block is shortened: a space of size 10 read with blockSize 4 yields 4,
                // 4 and 2.
                uint bufferSize = (uint)Math.Min(blockSize, spaceSize - offset);
                space.ReadData(offset, bufferSize, dataBuffer);

                yield return (dataBuffer, bufferSize);

                offset += blockSize;
            }
        }
    }
}
