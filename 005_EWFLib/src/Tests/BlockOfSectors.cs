namespace EWFLib.Tests
{
    /// <summary>
    /// Stand-in for Common.BlockOfSectors (a run of sectors), which no file holds yet: only what
    /// EWFImageFileTaskForceTests calls. Delete this file when Common has the type.
    /// </summary>
    internal class BlockOfSectors
    {
        public BlockOfSectors(long lba, long lbCount)
        {
            LBA = lba;
            LBCount = lbCount;
        }

        public long LBA { get; }

        public long LBCount { get; }
    }
}
