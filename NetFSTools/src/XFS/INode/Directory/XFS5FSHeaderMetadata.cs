/*
 * Metadata header of 44 bytes with Pack = 1, so BlockNumber sits at offset 4 with no padding. The
 * 16-byte UUID array means the struct must be read by marshaling.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.XFS.INode.Directory
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public readonly struct XFS5FSHeaderMetadata
    {
        public readonly uint CRC;
        public readonly ulong BlockNumber;
        public readonly ulong LoqSequenceNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public readonly byte[] UUID;
        public readonly ulong Owner;
    }
}
