using System;
using Common;

namespace NetFSTools.NTFS
{
    /// <summary>
    /// Stand-in join until Common's Segment is an ILinearSpace again (with ReadData into a
    /// Segment and GetAbsoluteByte): a resident stream's in-record bytes read as a linear space.
    /// Drop this file, and SegmentLinearSpace in NtfsFile, when Segment has those members.
    /// </summary>
    internal sealed class SegmentLinearSpace : ILinearSpace
    {
        private readonly Segment __Segment;

        public SegmentLinearSpace(Segment segment)
        {
            __Segment = segment;
        }

        public ulong Size => __Segment.Size;

        public void ReadData(ulong startPosition, uint bytesCount, Segment destination)
        {
            __Segment.ReadData(startPosition, bytesCount, destination);
        }

        /// <summary>
        /// The bytes are in memory, not at a position of the disk.
        /// </summary>
        public long GetAbsoluteByte(long position) => -1;
    }

    internal static class SegmentReadDataJoin
    {
        /// <summary>
        /// Copies <paramref name="count"/> bytes from <paramref name="offset"/> to the start of
        /// <paramref name="destination"/>.
        /// </summary>
        public static void ReadData(this Segment segment, ulong offset, uint count, Segment destination)
        {
            if (offset + count > segment.Size || count > destination.Size)
                throw new ArgumentOutOfRangeException(nameof(count));
            destination.FillFrom(segment, offset, 0UL, count);
        }
    }
}
