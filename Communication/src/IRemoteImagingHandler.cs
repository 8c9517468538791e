/*
 * Declares two members: one returns the next block, one takes a block's outcome.
 */
using Common;

namespace Communication
{
    public interface IRemoteImagingHandler
    {               
        BlockOfSectors FindNextImagingBlock(bool isReverseDirection);
        void BlockProcessed(byte scsiResult, long lba, long sectorsCount);
    }
}
