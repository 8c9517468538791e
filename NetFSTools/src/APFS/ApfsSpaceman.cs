namespace NetFSTools.APFS;

using System.Runtime.InteropServices;
using Common;
using NetFSTools.APFS.DataStructures.Native;
using NetFSTools.APFS.Exception;

/// <summary>
/// The space manager of the main device: finds the chunk-info record of a chunk through the
/// address array (chunk-info blocks directly, or address blocks that list them).
/// </summary>
internal class ApfsSpaceman
{
    private readonly APFS_Spaceman __Spaceman;
    private readonly Segment __Data;
    private readonly ApfsContainer __Container;

    internal ApfsSpaceman(APFS_Spaceman spaceman, Segment data, ApfsContainer container)
    {
        __Spaceman = spaceman;
        __Data = data;
        __Container = container;
    }

    internal ulong BlockCount => __Spaceman.MainDev.BlockCount;

    internal uint BlocksPerChunk => __Spaceman.BlocksPerChunk;

    internal APFS_BitmapRecordBlockEntry GetChunkInfo(ulong chunkIndex)
    {
        var cibIndex = chunkIndex / __Spaceman.ChunksPerCib;
        ulong cibBlock;
        if (__Spaceman.MainDev.CabCount == 0)
        {
            cibBlock = ReadAddress(__Data, __Spaceman.MainDev.AddressOffset, cibIndex);
        }
        else
        {
            var cab = ReadBlock(ReadAddress(__Data, __Spaceman.MainDev.AddressOffset, cibIndex / __Spaceman.CibsPerCab));
            cibBlock = ReadAddress(cab, (uint)Marshal.SizeOf<APFS_BitmapIndexBlock>(), cibIndex % __Spaceman.CibsPerCab);
        }

        var cib = ReadBlock(cibBlock);
        var entryOffset = Marshal.SizeOf<APFS_BitmapRecordBlock>() +
                          (int)(chunkIndex % __Spaceman.ChunksPerCib) * Marshal.SizeOf<APFS_BitmapRecordBlockEntry>();
        return Marshal.PtrToStructure<APFS_BitmapRecordBlockEntry>(cib.Data + entryOffset);
    }

    private Segment ReadBlock(ulong blockId)
    {
        var block = new Segment(__Container.BlockSize);
        if (!__Container.ReadAndVerifyHeaderBlock(blockId, block))
        {
            throw new ApfsException($"ApfsSpaceman: cannot read block {blockId}");
        }

        return block;
    }

    private static ulong ReadAddress(Segment data, uint arrayOffset, ulong index)
    {
        return (ulong)Marshal.ReadInt64(data.Data, (int)(arrayOffset + index * sizeof(ulong)));
    }
}
