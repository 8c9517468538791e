using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.BitLocker
{
    /// <summary>
    /// Reads what a BitLocker volume tells without a key: the volume header (boot sector) gives
    /// the places of the FVE metadata blocks, and a metadata block gives the metadata version and
    /// the volume GUID. It does not decrypt. The derived helpers set the layout of each format.
    /// </summary>
    public abstract class BitlockerHelper
    {
        /// <summary>
        /// Bytes 32..39 of a Vista volume header: the NTFS boot sector's empty 32-bit sector count
        /// and its 0x80 0x00 0x80 0x00.
        /// </summary>
        public static readonly byte[] VISTA_DISTINCTIVE_SIGNATURE = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x80, 0x00, 0x80, 0x00 };
        /// <summary>
        /// Bytes 36..39 of a Windows 7 and later volume header: the FAT32 sectors-per-FAT field,
        /// 0x1FE0.
        /// </summary>
        public static readonly byte[] VERSION_2_DISTINCTIVE_SIGNATURE = new byte[] { 0xE0, 0x1F, 0x00, 0x00 };
        private static readonly byte[] __FVEMetadataBlockSignature = new byte[] { 0x2D, 0x46, 0x56, 0x45, 0x2D, 0x46, 0x53, 0x2D };
        private const int FVE_METADATA_BLOCK_VERSION_OFFSET = 10;

        protected readonly IClusterSpace __Space;
        protected readonly Segment __CurrentSegment;
        protected readonly ulong __AbsoluteStartOffset;
        protected readonly int __NumberOfFveMetadataBlocks;
        protected readonly int __FVEMetadataBlockSize;
        protected readonly int __FVEMetadataBlockOffsetSize;
        protected int __FVEMetadataBlockOffset;
        protected readonly int __FVEMetadataHeaderSize;
        protected readonly int __VolumeGUIDOffset;
        protected readonly int __VolumeGUIDSize;
        protected readonly ulong[] __FVEMetadataAbsoluteBlocksOffsets;
        public readonly string __BitlockerName;
        /// <summary>
        /// The version of the first FVE metadata block found, "1.0" (Vista) or "2.0".
        /// </summary>
        public readonly string __BitlockerVersion;

        protected BitlockerHelper(IClusterSpace space, Segment startSegment, ulong absoluteStartOffset, int numberOfFveMetadataBlocks,
            int fveMetadataBlockSize, int fveMetadataBlockOffsetSize, int fveMetadataBlockOffset, int fveMetadataHeaderSize,
            int volumeGUIDOffset, int volumeGUIDSize, string bitlockerName)
        {
            __Space = space;
            __CurrentSegment = startSegment;
            __AbsoluteStartOffset = absoluteStartOffset;
            __NumberOfFveMetadataBlocks = numberOfFveMetadataBlocks;
            __FVEMetadataBlockSize = fveMetadataBlockSize;
            __FVEMetadataBlockOffsetSize = fveMetadataBlockOffsetSize;
            __FVEMetadataBlockOffset = fveMetadataBlockOffset;
            __FVEMetadataHeaderSize = fveMetadataHeaderSize;
            __VolumeGUIDOffset = volumeGUIDOffset;
            __VolumeGUIDSize = volumeGUIDSize;
            __BitlockerName = bitlockerName;
            __FVEMetadataAbsoluteBlocksOffsets = new ulong[numberOfFveMetadataBlocks];

            SetFVEMetadataBlockOffsets();
            var metadataBlock = ReadFVEMetadataBlock();
            __BitlockerVersion = Marshal.ReadInt16(metadataBlock.Data, FVE_METADATA_BLOCK_VERSION_OFFSET) + ".0";
        }

        /// <summary>
        /// The header holds the metadata block offsets in bytes from the volume start, one field
        /// every __FVEMetadataHeaderSize bytes from __FVEMetadataBlockOffset.
        /// </summary>
        protected virtual void SetFVEMetadataBlockOffsets()
        {
            for (var i = 0; i < __NumberOfFveMetadataBlocks; i++)
            {
                __FVEMetadataAbsoluteBlocksOffsets[i] = __AbsoluteStartOffset + (ulong)Marshal.ReadInt64(__CurrentSegment.Data, __FVEMetadataBlockOffset + i * __FVEMetadataHeaderSize);
            }
        }

        public static bool MatchSignature(Segment segment, byte[] signature, int offset)
        {
            if ((ulong)(offset + signature.Length) > segment.Size)
                return false;

            for (var i = 0; i < signature.Length; i++)
            {
                if (Marshal.ReadByte(segment.Data, offset + i) != signature[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the volume GUID from the first metadata block that carries the FVE signature.
        /// </summary>
        public BitlockerInfo GetVolumeGUIDInfo(bool tryForceDislockUsingKeyStream)
        {
            var metadataBlock = ReadFVEMetadataBlock();
            var guid = new byte[__VolumeGUIDSize];
            Marshal.Copy(metadataBlock.Data + __VolumeGUIDOffset, guid, 0, __VolumeGUIDSize);
            return new BitlockerInfo(__BitlockerName, __BitlockerVersion, new Guid(guid), __AbsoluteStartOffset, __FVEMetadataAbsoluteBlocksOffsets, tryForceDislockUsingKeyStream);
        }

        /// <summary>
        /// The copies are tried in order; one that cannot be read or lacks the signature is skipped.
        /// </summary>
        private Segment ReadFVEMetadataBlock()
        {
            uint clusterSize = __Space.ClusterSize;
            foreach (var offset in __FVEMetadataAbsoluteBlocksOffsets)
            {
                var firstCluster = offset / clusterSize;
                var inCluster = offset % clusterSize;
                var clusterCount = (uint)((inCluster + (ulong)__FVEMetadataBlockSize + clusterSize - 1) / clusterSize);
                if (firstCluster + clusterCount > __Space.ClusterCount)
                    continue;

                var buffer = new Segment(clusterCount * clusterSize);
                __Space.ReadClusters(firstCluster, clusterCount, buffer);
                var block = buffer.Slice(inCluster, (ulong)__FVEMetadataBlockSize);
                if (MatchSignature(block, __FVEMetadataBlockSignature, 0))
                    return block;
            }

            throw new PartitionException("No FVE metadata block found for " + __BitlockerName);
        }

        /// <summary>
        /// What was read of one BitLocker volume. TryForceDislockUsingKeyStream marks a volume
        /// for which the caller asked to try an unlock from a key stream; nothing here unlocks.
        /// </summary>
        public class BitlockerInfo
        {
            public string Name { get; }
            public string Version { get; }
            public Guid VolumeGUID { get; }
            public ulong AbsoluteStartOffset { get; }
            public ulong[] FVEMetadataBlockOffsets { get; }
            public bool TryForceDislockUsingKeyStream { get; }

            public BitlockerInfo(string name, string version, Guid volumeGUID, ulong absoluteStartOffset, ulong[] fveMetadataBlockOffsets, bool tryForceDislockUsingKeyStream)
            {
                Name = name;
                Version = version;
                VolumeGUID = volumeGUID;
                AbsoluteStartOffset = absoluteStartOffset;
                FVEMetadataBlockOffsets = fveMetadataBlockOffsets;
                TryForceDislockUsingKeyStream = tryForceDislockUsingKeyStream;
            }
        }
    }
}
