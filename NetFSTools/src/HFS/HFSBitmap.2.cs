using System;
using NetFSTools.HFS.DataStructures.Native;
using Common;
using System.Runtime.InteropServices;

namespace NetFSTools.HFS
{
    /// <summary>
    /// Represents HFS(+) Allocation File
    /// </summary>
    public class HFSBitmap : IFileSystemBitmap
    {
        IClusterSpace __Space;
        public HFSBitmap(IClusterSpace allocationFileSpace)
        {
            if (allocationFileSpace == null)
                throw new ArgumentNullException("HFSBitmap c-tor. IClusterSpace is null.");
            __Space = allocationFileSpace;
        }

        /// <summary>
        /// Copies bytes one at a time, reversing the bit order of each byte. A cluster is reloaded
        /// whenever the source position crosses a cluster boundary, and reads use cluster
        /// cstart / ClusterSize.
        /// </summary>
        public void ReadData(ulong startPos, uint byteCount, Segment destination)
        {
            Segment cluster = new Segment(__Space.ClusterSize);

            ulong cstart = startPos;
            for (ulong i = 0; i < byteCount; i++)
            {
                // The i == 0 test forces a load on the first byte. This is needed when
                // startPos is not aligned, because the cluster buffer starts empty.
                if (i == 0 || cstart % __Space.ClusterSize == 0)
                    __Space.ReadClusters(cstart / __Space.ClusterSize, 1, cluster, true);

                int sstart = (int)(cstart % __Space.ClusterSize);

                byte oneByte = Marshal.ReadByte(cluster.Data, sstart);
                Marshal.WriteByte(destination.Data, (int)i, this.ReverseByteBits(oneByte));

                cstart++;
            }
        }

        public uint ClusterSize
        {
            get { return __Space.ClusterSize; }
        }

        public ulong Size
        {
            get { return __Space.ClusterCount * __Space.ClusterSize; }
        }


        /// <summary>
        /// Mirrors the bits by swapping nibbles, then bit pairs, then single bits. For example,
        /// 0x01 becomes 0x80, and 0xB0 becomes 0x0D.
        /// </summary>
        private byte ReverseByteBits(byte b)
        {
            int i = (b >> 4 | (b & 0xF) << 4);
            i = (((i & 0xCC) >> 2) | (i & 0x33) << 2);
            i = (((i & 0xAA) >> 1) | ((i & 0x55) << 1));
            return (byte)(i);
        }
    } // HFSBitmap
}
