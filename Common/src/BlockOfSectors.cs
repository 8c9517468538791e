namespace Common
{
    /// <summary>
    /// A run of LBCount sectors starting at LBA.
    /// </summary>
    public class BlockOfSectors
    {
        public BlockOfSectors(long lba, long count)
        {
            LBA = lba;
            LBCount = count;
        }

        public long LBA { get; }

        public long LBCount { get; }

        public long Count => LBCount;

        public long LastLBAExclusive => LBA + LBCount;

        public bool ContainsLBA(long lba)
        {
            return lba >= LBA && lba < LastLBAExclusive;
        }

        /// <summary>
        /// The same number of sectors, moved by offset (e.g. from partition- to disk-relative).
        /// </summary>
        public BlockOfSectors Shift(long offset)
        {
            return new BlockOfSectors(LBA + offset, LBCount);
        }
    }
}
