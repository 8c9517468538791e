/*
 * Packed image of an APFS volume superblock that mirrors the on-disk field order. It opens with
 * the shared block header and magic, then gives feature bits, counters, tree types and ids, the
 * volume UUID, the formatting and modification history, the name and later object ids. The layout
 * is sequential with Pack = 1, so reordering, adding or removing any field shifts every field
 * after it.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct APFS_SuperblockApsb
{
    private const int APFS_MAX_HIST   = 8;
    private const int APFS_VOLNAME_LEN = 256;

    internal readonly APFS_BlockHeader Header;
    internal readonly uint Magic;
    internal readonly uint VolumeIndex;
    internal readonly ulong Features;
    internal readonly ulong ReadonlyCompatibleFeatures;
    internal readonly ulong IncompatibleFeatures;
    internal readonly ulong UnmountTime;
    internal readonly ulong ReserveBlockCount;
    internal readonly ulong QuotaBlockCount;
    internal readonly ulong AllocCount;
    internal readonly APFS_WrappedMetaCryptoState MetaCrypto;
    internal readonly uint RootTreeType;
    internal readonly uint ExtentRefTreeType;
    internal readonly uint SnapMetaTreeType;
    internal readonly ulong OmapId;
    internal readonly ulong RootTreeId;
    internal readonly ulong ExtentRefTreeId;
    internal readonly ulong SnapMetaTreeId;
    internal readonly ulong RevertToXid;
    internal readonly ulong RevertToSBlockOId;
    internal readonly ulong NextObjId;
    internal readonly ulong NumFiles;
    internal readonly ulong NumDirectories;
    internal readonly ulong NumSymlinks;
    internal readonly ulong NumOtherFsObjects;
    internal readonly ulong NumSnapshot;
    internal readonly ulong TotalBlocksAlloced;
    internal readonly ulong TotalBlocksFreed;
    internal readonly APFS_UUID UUID;
    internal readonly ulong LastModifiedTime;
    internal readonly ulong ApfsFlags;

    internal readonly APFS_ModifiedBy FormattedBy;

    /// <summary>
    /// Eight fixed history entries of 48 bytes each, 384 bytes in all.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = APFS_MAX_HIST)]
    internal readonly APFS_ModifiedBy[] ModifiedBy;

    /// <summary>
    /// The volume name is kept as 256 raw bytes and is not decoded here.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = APFS_VOLNAME_LEN)]
    internal readonly byte[] VolumeName;

    internal readonly uint NextDocId;
    internal readonly ushort ApfsRole;
    /// <summary>
    /// NextDocId, ApfsRole and Reserved take 4+2+2 bytes, so RootToXid follows on an 8-byte
    /// boundary relative to NextDocId.
    /// </summary>
    internal readonly ushort Reserved;
    internal readonly ulong RootToXid;
    internal readonly ulong ErStateOid;
    internal readonly ulong CloneInfoIdEpoch;
    internal readonly ulong CloneInfoXid;
    internal readonly ulong SnapMetaExtOid;
    internal readonly APFS_UUID VolumeGroupId;
    internal readonly ulong IntegrityMetaOid;
    internal readonly ulong FextTreeOid;
    internal readonly uint FextTreeType;
    internal readonly uint ReservedType;
    internal readonly ulong ReservedOid;
}
