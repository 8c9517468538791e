/*
 * Presents the block bitmaps of all block groups as one continuous byte stream with one bit per
 * block. ReadData walks the requested range one byte at a time. It maps each position to a group
 * with GroupOfDataBlock. When the group changes, it loads that group's bitmap block into one
 * reused buffer through ReadBlockBitmap and the descriptor table. The loaded group number and its
 * buffer are shared state between these two methods.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.Ext;

public class ExtBitmap : IFileSystemBitmap
{
    private readonly ExtFileSystem __FileSystem;
    /// <summary>
    /// Number of the group whose bitmap is in __CurrentBlockGroupBitmap; -1 matches no group, so
    /// the first read always loads one.
    /// </summary>
    private long __CurrentBlockGroup;
    private Segment __CurrentBlockGroupBitmap;

    public ExtBitmap(ExtFileSystem fileSystem)
    {
        __FileSystem = fileSystem;
        __CurrentBlockGroup = -1;
        __CurrentBlockGroupBitmap = new Segment(__FileSystem.Superblock.BlockSize);
    }

    public void ReadData(ulong startPos, uint byteCount, Segment destination)
    {
        if (!__FileSystem.Cached)
        {
            __FileSystem.Cached = true;
        }

        // Each group's bitmap takes one bit per block. With 8192 blocks per group that is 1024
        // bytes, so stream byte 1500 belongs to group 1500*8/8192 = 1 at offset 1500 % 1024 = 476.
        uint byteCountPerBitmap = __FileSystem.Superblock.CommonFields.s_blocks_per_group / 8;
        ulong offsetInBitmap = (startPos % (byteCountPerBitmap));

        ulong bytePosition = startPos;
        ulong destinationOffset = 0;
        while (bytePosition < startPos + byteCount)
        {
            int bitmapIndex = GroupOfDataBlock(bytePosition);
            if (bitmapIndex != __CurrentBlockGroup)
            {
                ReadBlockBitmap(bitmapIndex);
                offsetInBitmap = (bytePosition % byteCountPerBitmap);
            }

            if (offsetInBitmap >= __CurrentBlockGroupBitmap.Size)
            {
                throw new InvalidDataException("Block bitmap offset exceeds the size of the bitmap block.");
            }
            if (destinationOffset >= destination.Size)
            {
                throw new ArgumentException("Destination segment is too small for the requested byte count.", nameof(destination));
            }

            byte data = Marshal.ReadByte(__CurrentBlockGroupBitmap.Data, (int)offsetInBitmap);
            Marshal.WriteByte(destination.Data, (int)destinationOffset, data);

            offsetInBitmap += 1;
            bytePosition += 1;
            destinationOffset += 1;
        }
    }

    private int GroupOfDataBlock(ulong bitmapByteNumber)
    {
        return (int)(bitmapByteNumber*8 / __FileSystem.Superblock.CommonFields.s_blocks_per_group);
    }
    private void ReadBlockBitmap(int blockGroupNumber)
    {
        ulong bitmapBlockLBA = __FileSystem.DescriptorsTable[blockGroupNumber].BlockBitmap;
        __FileSystem.DataSpace.ReadClusters(bitmapBlockLBA, 1, __CurrentBlockGroupBitmap);
        __CurrentBlockGroup = blockGroupNumber;
    }

    public ulong Size
    {
        get
        {
            // One bit per cluster, rounded up to whole bytes, so 10 clusters give 2 bytes.
            return (ulong)Math.Ceiling(__FileSystem.DataSpace.ClusterCount / 8.0);
        }
    }
}
