/*
 * Validates APFS blocks and locates the container superblock. Block checks use a Fletcher-64 sum
 * over 32-bit words, whose stored value sits in the first 8 bytes of the block. ReadSuperblock
 * reads block 0 of the partition and re-reads it if the recorded block size differs from the
 * assumed 4096. FindMainSuperblock then scans the checkpoint descriptor area for a valid copy with
 * a higher transaction id. Bad magic or header type throws ApfsException rather than returning
 * false.
 */
namespace NetFSTools.APFS;

using System.Runtime.InteropServices;
using Common;
using NetFSTools.APFS.DataStructures;
using NetFSTools.APFS.DataStructures.Native;
using NetFSTools.APFS.Exception;
using NetFSTools.Space;

public static class ApfsHelper
{
    public const ulong APFS_NX_MAGIC = 0x4253584E;

    private const int APFS_MAX_CKSUM_SIZE_IN_UINT = 2;

    [DllImport("zlib-ng2", EntryPoint = "zng_compress2", CallingConvention = CallingConvention.Cdecl)]
    private static extern int
        Compress2(IntPtr dest, IntPtr destLen, IntPtr src, uint srcLen, short level);

    [DllImport("zlib-ng2", EntryPoint = "zng_uncompress", CallingConvention = CallingConvention.Cdecl)]
    private static extern int
        Uncompress(IntPtr dest, IntPtr destLen, IntPtr src, uint srcLen);

    [DllImport("zlib-ng2", EntryPoint = "zng_compressBound", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint CompressBound(uint srcLen);

    [DllImport("zlib-ng2", EntryPoint = "zng_adler32", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint Adler32(uint adler, IntPtr buff, uint len);

    /// <summary>
    /// Both running sums start from the two 32-bit halves of init and are reduced modulo 0xFFFFFFFF
    /// only once, at the end; l1 goes into the high word of the result.
    /// </summary>
    private static unsafe ulong Fletcher64(uint* data, int count, ulong init)
    {
        ulong l0 = init & 0xFFFFFFFF;
        ulong l1 = init >> 32;
        for (int i = 0; i < count; i++)
        {
            l0 += data[i];
            l1 += l0;
        }

        l0 %= 0xFFFFFFFF;
        l1 %= 0xFFFFFFFF;
        return (l1 << 32) | l0;
    }

    public static bool VerifyBlock(Segment data)
    {
        return VerifyBlock(Segment.CopyBytesFromSegment(data));
    }

    public static unsafe bool VerifyBlock(byte[] bytes)
    {
        // Integer division drops any trailing bytes that do not fill a whole 32-bit word, so they
        // are not summed.
        int sizeInUint = bytes.Length / sizeof(uint);
        fixed (byte* bytesPointer = bytes)
        {
            uint* data = (uint*)bytesPointer;
            ulong checksum = (ulong)(*(long*)bytesPointer); //0 offset of checksum
            // Stored checksums of all zeros or all ones are rejected before any sum is computed.
            if (checksum == 0)
            {
                return false;
            }

            if (checksum == 0xFFFFFFFFFFFFFFFF)
            {
                return false;
            }

            // The body after the checksum is summed first, then the two stored checksum words are
            // folded in. A correct stored value makes the combined sum come out to 0.
            checksum = Fletcher64(data + APFS_MAX_CKSUM_SIZE_IN_UINT, sizeInUint - APFS_MAX_CKSUM_SIZE_IN_UINT, 0);
            checksum = Fletcher64(data, APFS_MAX_CKSUM_SIZE_IN_UINT, checksum);
            return checksum == 0;
        }
    }

    public static APFS_Superblock ReadSuperblock(IClusterSpace space, ulong startingSector, ulong sectorCount,
        out BoundedClusterSpace boundedSpace, out ClusterLinearizer diskSpace)
    {
        Common.Check.NotNull(space);
        // diskSpace reads through boundedSpace, which is built from startingSector and
        // sectorCount, so offset 0 below is the start of boundedSpace.
        boundedSpace = new(space, startingSector, sectorCount);

        // 4096 is a first guess, used to read enough of block 0 to learn the real block size.
        uint blockSize = 4096;
        Segment buffer = new(blockSize);
        diskSpace = new(boundedSpace);
        diskSpace.ReadData(0, blockSize, buffer);

        if (!VerifyBlock(buffer))
        {
            throw new ApfsException(Common.Str.Get("APFS_WrongChecksum", 0.ToString()));
        }

        var superblock = Marshal.PtrToStructure<APFS_Superblock>(buffer.Data);
        if (!CheckSuperblock(superblock))
        {
            return null;
        }

        // With another block size, for example 16384, block 0 is re-read at that length so the
        // checksum covers the whole block.
        if (superblock.BlockSize != blockSize)
        {
            buffer.Dispose();
            buffer = new(superblock.BlockSize);
            blockSize = superblock.BlockSize;
            diskSpace.ReadData(0, blockSize, buffer);
            superblock = Marshal.PtrToStructure<APFS_Superblock>(buffer.Data);
        }

        if (!VerifyBlock(buffer))
        {
            throw new ApfsException(Common.Str.Get("APFS_WrongChecksum", 0.ToString()));
        }

        superblock = FindMainSuperblock(blockSize, diskSpace, superblock);

        return superblock;
    }

    private static APFS_Superblock FindMainSuperblock(uint blockSize, ClusterLinearizer diskSpace,
        APFS_Superblock superblock)
    {
        var bestSuperblock = superblock;
        Segment buffer = new(blockSize);
        // Reads XpDescBlocks blocks from XpDescBase and skips those failing the checksum. Among
        // the container superblocks found, the one with the highest Xid wins, starting from the
        // one passed in. Example: base 1 and count 8 reads blocks 1 to 8.
        for (uint i = 0; i < superblock.XpDescBlocks; i++)
        {
            ulong blockIndex = superblock.XpDescBase + i;
            diskSpace.ReadData(blockIndex * blockSize, blockSize, buffer);
            if (!VerifyBlock(buffer))
            {
                continue;
            }

            var secondarySuperblock = Marshal.PtrToStructure<APFS_Superblock>(buffer.Data);
            if (secondarySuperblock.Header.HeaderType == APFS_BlockType.ContainerSuperBlock &&
                secondarySuperblock.Header.Xid.CompareTo(bestSuperblock.Header.Xid) == 1)
            {
                bestSuperblock = secondarySuperblock;
            }
        }

        return CheckSuperblock(bestSuperblock) ? bestSuperblock : null;
    }

    private static unsafe bool CheckSuperblock(APFS_Superblock superblock)
    {
        // Throws on a wrong magic or header type, so callers only ever see true.
        fixed (byte* magic = superblock.Magic)
        {
            if (*(uint*)magic != APFS_NX_MAGIC)
            {
                throw new ApfsException(Common.Str.Get("APFS_WrongMagic"));
            }

            if (superblock.Header.HeaderType != APFS_BlockType.ContainerSuperBlock)
            {
                throw new ApfsException(Common.Str.Get("APFS_WrongSuperblockHeaderType",
                    APFS_BlockType.ContainerSuperBlock.ToString(), superblock.Header.HeaderType.ToString()));
            }
        }

        return true;
    }
}
