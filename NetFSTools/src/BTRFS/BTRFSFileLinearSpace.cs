/*
 * Exposes a BTRFS file's contents as a flat byte space whose positions are file offsets, sized by
 * the file's recorded size and read through BTRFSFile.ReadFile.
 */
using Common;

namespace NetFSTools.BTRFS
{
    internal class BTRFSFileLinearSpace : ILinearSpace
    {
        private readonly BTRFSFile File;

        public BTRFSFileLinearSpace(BTRFSFile file)
        {
            this.File = file;
        }

        public ulong Size => File.FileNameInfo.FileSize;

        public long GetAbsoluteByte(long relativeByte)
        {
            return relativeByte;
        }

        public void ReadData(ulong startPos, uint byteCount, Segment destination)
        {
            ulong? bytes_read = File.ReadFile(startPos, byteCount, destination);
            // A null count compares false and does not throw; only a known short read raises
            // PartitionException.
            if (bytes_read < byteCount)
                throw new PartitionException("Failed to read the requested amount of bytes");
        }
    }
}
