using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.FAT
{
    /// <summary>
    /// Exposes the allocation table as a bitmap with one bit per data cluster. A bit is set when
    /// the cluster's FAT entry is in use.
    /// </summary>
    public class FATBitmap : IFileSystemBitmap
    {
        private ulong __FATStartsAt;

        private FATFileSystem __FileSystem;

        // FAT Entry size in bits
        private ulong __FATEntrySize;

        private ulong __Size;

        public FATBitmap(IFileSystem fileSystem)
        {
            __FileSystem = fileSystem as FATFileSystem;
            __FATStartsAt = __FileSystem.SystemData.ReservedSectorsCount;
            __FATEntrySize = __FileSystem.SystemData.FATEntrySize;
            // One bit per cluster, rounded up, so 20 clusters give 3 bytes.
            __Size = (ulong)Math.Ceiling(__FileSystem.DataSpaceClusterCount / 8.00d);
        }

        /// <summary>
        /// startPos and byteCount are in bitmap bytes, and each bitmap byte covers 8 clusters. The
        /// destination must hold at least byteCount bytes.
        /// </summary>
        public void ReadData(ulong startPos, uint byteCount, Segment destination)
        {
            if (!__FileSystem.Cached)
            {
                __FileSystem.Cached = true;
            }

            ulong curBitmapPos = startPos;
            ulong curDestPos = 0;
            while (curBitmapPos < startPos + byteCount)
            {
                byte bmpByte = 0;
                ulong firstCluster = curBitmapPos * 8;
                // Positions are in bits and assume 512-byte (4096-bit) sectors. The two reserved
                // leading FAT entries are skipped. Example for FAT16 with startPos 40: cluster 320,
                // bit 322*16 = 5152, sector 1, offset 1056 bits = byte 132. For FAT12 a group of 8
                // entries is 12 bytes, so each group starts on a byte.
                ulong firstBit = (firstCluster + 2) * __FATEntrySize;
                ulong sectorNumber = firstBit / 4096;
                ulong offset = firstBit % 4096;
                uint mask = (uint)((1ul << (int)__FATEntrySize) - 1);
                // A second sector is read when the 8 entries would run past the first 512 bytes.
                int sectorCount = offset + __FATEntrySize * 8 > 4096 ? 2 : 1;
                Segment data = new Segment(512 * sectorCount);
                __FileSystem.Space.ReadClusters(__FATStartsAt + sectorNumber, (uint)sectorCount, data);

                for (int i = 0; i < 8; ++i, offset += __FATEntrySize)
                {
                    uint fat_entry = __FileSystem.SystemData.FATType == FATType.FAT32
                        ? (uint)Marshal.ReadInt32(data.Data, (int)(offset / 8))
                        : (uint)(ushort)Marshal.ReadInt16(data.Data, (int)(offset / 8)) >> (int)(offset % 8) & mask;
                    // Free entries leave the bit clear.
                    if (fat_entry == 0)
                        continue;

                    // Bad-cluster entries (0xFF7, 0xFFF7, 0x0FFFFFF7) also leave the bit clear.
                    if (fat_entry == (0x0FFFFFF7 & mask))
                        continue;

                    bmpByte |= (byte)(1 << i);
                }

                Marshal.WriteByte(destination.Data, (int)curDestPos, bmpByte);
                ++curBitmapPos;
                ++curDestPos;
            }
        }

        public ulong Size
        {
            get { return __Size; }
        }
    }
}
