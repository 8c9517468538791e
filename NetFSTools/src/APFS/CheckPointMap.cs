/*
 * Reads a container checkpoint map that spans consecutive blocks and finds the mapping for an
 * object id. The constructor checks each block once for a verified header of the Checkpoint type.
 * Lookup re-reads and re-verifies the same blocks on every call and scans their mappings in order,
 * so nothing is cached between calls. Both throw PartitionException on a bad block, and Lookup
 * also throws when no mapping matches.
 */
namespace NetFSTools.APFS;

using System.Runtime.InteropServices;
using NetFSTools.APFS.DataStructures.Native;

internal class CheckPointMap
{
    private ApfsContainer __Container;
    private ulong __RootID;
    private uint __BlockCount;

    public CheckPointMap(ApfsContainer container, ulong rootId, uint blockCount)
    {
        __Container = container;
        __RootID = rootId;
        __BlockCount = blockCount;
        Common.Segment blockBuffer = new(container.BlockSize);

        // Checks blocks rootId through rootId + blockCount - 1; for example, rootId 100 with 2
        // blocks checks blocks 100 and 101.
        for (ulong i = 0; i < blockCount; i++)
        {
            ulong blockId = rootId + i;
            if (!container.ReadAndVerifyHeaderBlock(blockId, blockBuffer))
            {
                throw new PartitionException($"CheckPointMap init cannot verify block = {blockId}");
            }

            var checkPointMapHeader =
                Marshal.PtrToStructure<DataStructures.Native.CheckPointMap.APFS_CheckPointMap>(blockBuffer.Data);
            if (checkPointMapHeader.Header.HeaderType != APFS_BlockType.Checkpoint)
            {
                throw new PartitionException($"CheckPointMap init invalid header type in block = {blockId}");
            }
        }
    }

    public DataStructures.Native.CheckPointMap.APFS_CheckPointMapping Lookup(ulong objectId)
    {
        Common.Segment blockBuffer = new(__Container.BlockSize);
        int mappingSize = Marshal.SizeOf<DataStructures.Native.CheckPointMap.APFS_CheckPointMapping>();
        int checkPointMapHeaderSize = Marshal.SizeOf<DataStructures.Native.CheckPointMap.APFS_CheckPointMap>();

        for (ulong i = 0; i < __BlockCount; i++)
        {
            ulong blockId = __RootID + i;

            if (!__Container.ReadAndVerifyHeaderBlock(blockId, blockBuffer))
            {
                throw new PartitionException($"CheckPointMap Lookup cannot verify block = {blockId}");
            }

            var checkPointMapHeader =
                Marshal.PtrToStructure<DataStructures.Native.CheckPointMap.APFS_CheckPointMap>(blockBuffer.Data);

            // Mapping j sits right after the map header, at headerSize + j * mappingSize bytes
            // into the block. The first mapping whose Oid matches is returned.
            for (int j = 0; j < (long)checkPointMapHeader.Count; j++)
            {
                var mapping =
                    Marshal.PtrToStructure<DataStructures.Native.CheckPointMap.APFS_CheckPointMapping>(blockBuffer.Data + checkPointMapHeaderSize +
                        (j * mappingSize));

                if (mapping.Oid == objectId)
                {
                    return mapping;
                }
            }
        }

        throw new PartitionException($"CheckPointMap Lookup cannot find objectId = {objectId}");
    }
}
