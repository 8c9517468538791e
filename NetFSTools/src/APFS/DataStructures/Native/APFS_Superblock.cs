using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

/// <summary>
/// The container superblock (NXSB), as it lies in block 0 and in the checkpoint descriptor area.
/// A class, so that a missing superblock is null.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public class APFS_Superblock
{
    private const int APFS_MAX_FILE_SYSTEMS = 100;
    private const int APFS_NUM_COUNTERS = 32;

    internal readonly APFS_BlockHeader Header;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    internal readonly byte[] Magic;
    internal readonly uint BlockSize;
    internal readonly ulong BlockCount;
    internal readonly ulong Features;
    internal readonly ulong ReadonlyCompatibleFeatures;
    internal readonly ulong IncompatibleFeatures;
    internal readonly APFS_UUID Uuid;
    internal readonly ulong NextOid;
    internal readonly ulong NextXid;
    internal readonly uint XpDescBlocks;
    internal readonly uint XpDataBlocks;
    internal readonly ulong XpDescBase;
    internal readonly ulong XpDataBase;
    internal readonly uint XpDescNext;
    internal readonly uint XpDataNext;
    internal readonly uint XpDescIndex;
    internal readonly uint XpDescLength;
    internal readonly uint XpDataIndex;
    internal readonly uint XpDataLength;
    internal readonly ulong SpacemanOid;
    internal readonly ulong OmapOid;
    internal readonly ulong ReaperOid;
    internal readonly uint TestType;
    internal readonly uint MaxFileSystems;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = APFS_MAX_FILE_SYSTEMS)]
    internal readonly ulong[] FsOid;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = APFS_NUM_COUNTERS)]
    internal readonly ulong[] Counters;
    internal readonly ulong BlockedOutStart;
    internal readonly ulong BlockedOutBlockCount;
    internal readonly ulong EvictMappingTreeOid;
    internal readonly ulong Flags;
    internal readonly ulong EfiJumpstart;
    internal readonly APFS_UUID FusionUuid;
    internal readonly ulong KeylockerStart;
    internal readonly long KeylockerBlockCount;
}
