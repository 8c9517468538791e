/*
 * Handles the variant whose metadata block positions are stored as cluster numbers rather than
 * byte offsets. It overrides SetFVEMetadataBlockOffsets to read each stored value from the start
 * block and scale it by bytes per cluster. The bytes-per-cluster figure comes from the sector-size
 * and sectors-per-cluster fields at fixed offsets.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.BitLocker
{
    public class BitlockerVistaHelper : BitlockerHelper
    {
        private const string WINDOWS_VISTA_BITLOCKER_NAME = "BitLocker Windows Vista";
        private const byte   BYTES_PER_SECTOR_OFFSET      = 11;
        private const byte   SECTORS_PER_CLUSTER_OFFSET   = 13;
        private       int    __BytesPerCluster;

        public BitlockerVistaHelper(IClusterSpace space, Segment startSegment, ulong absoluteStartOffset)
            : base(space, startSegment, absoluteStartOffset, 1, 512, 8, 0x38, 8, 0x50, 0x10, WINDOWS_VISTA_BITLOCKER_NAME)
        {
        }

        /// <summary>
        /// Reads __NumberOfFveMetadataBlocks 64-bit values spaced __FVEMetadataHeaderSize apart
        /// from __FVEMetadataBlockOffset and makes each absolute; value 2000 with 4096 bytes per
        /// cluster and a start of 1048576 gives 9240576.
        /// </summary>
        protected override void SetFVEMetadataBlockOffsets()
        {
            // Must run first, since every offset below is multiplied by the cluster size it sets.
            SetBytesPerCluster();

            for (var i = 0; i < __NumberOfFveMetadataBlocks; i++)
            {
                var absoluteOffset = new byte[__FVEMetadataBlockOffsetSize];

                for (var j = 0; j < __FVEMetadataBlockOffsetSize; j++)
                {
                    var value = Marshal.ReadByte(__CurrentSegment.Data, __FVEMetadataBlockOffset + j);
                    absoluteOffset[j] = value;
                }

                __FVEMetadataAbsoluteBlocksOffsets[i] = __AbsoluteStartOffset + (ulong) BitConverter.ToInt64(absoluteOffset, 0) * (ulong) __BytesPerCluster;
                // The shared offset field itself is advanced, so after the loop it points past the
                // last entry read.
                __FVEMetadataBlockOffset             += __FVEMetadataHeaderSize;
            }
        }

        private void SetBytesPerCluster()
        {
            // The two bytes are combined by BitConverter in host byte order; 512 bytes per sector
            // with 8 sectors per cluster gives 4096.
            var bytesPerSector = BitConverter.ToInt16(new[] {Marshal.ReadByte(__CurrentSegment.Data, BYTES_PER_SECTOR_OFFSET), Marshal.ReadByte(__CurrentSegment.Data, 12)}, 0);
            var sectorsPerCluster = Marshal.ReadByte(__CurrentSegment.Data, SECTORS_PER_CLUSTER_OFFSET);
            __BytesPerCluster = bytesPerSector * sectorsPerCluster;
        }
    }
}
