/*
 * Runs a pausable, stoppable background check of an ext superblock that starts `__ExtStart`
 * sectors into a cluster space. `JobProc` builds an `ExtFileSystem` over that region and announces
 * the check. It then tests the superblock fields for impossible or out-of-range values, and then
 * reads raw clusters to confirm that the boot-record area before the superblock and the slack
 * after it hold only zero bytes. Each finding is emitted as a warning and the job carries on, so
 * one run can report several problems before progress is set to 100 percent.
 */
using System;
using System.Linq;
using Common;
using NetFSTools.Space;

namespace NetFSTools.Ext;

[ManageableJobStopableAttribute]
[ManageableJobPausableAttribute]
public class ExtChecker : BaseSpaceCheckerJob
{
    /// <summary>
    /// Two sectors is both the size of the boot-record area ahead of the superblock and the size of
    /// the superblock itself, so the superblock ends `2 * TWO_SECTORS` bytes after the file-system
    /// start.
    /// </summary>
    private const int TWO_SECTORS = 2 * ExtHelper.SECTOR_SIZE;

    #region Fields

    /// <summary>
    /// Counted in sectors: byte positions are computed as `SECTOR_SIZE * __ExtStart`.
    /// </summary>
    private readonly ulong __ExtStart;

    #endregion

    #region Constructors and destructor

    public ExtChecker(IClusterSpace space, int reportPeriod, ulong extStart)
        : base(space, 1, reportPeriod)
    {
        __ExtStart = extStart;
    }

    #endregion

    #region BaseSpaceCheckerJob Members

    protected override void JobProc(
        object context)
    {
        // The file system runs from the given offset to the end of the space.
        var fileSystem = new ExtFileSystem(Space, __ExtStart, Space.ClusterCount - __ExtStart);

        // The field checks run before the raw byte checks, and progress is set to 100 only after
        // both have finished.
        Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_FileSystems_Ext_VerifySuperblock"));
        VerifySuperblockConstants(fileSystem.Superblock);
        VerifySuperblock(fileSystem.Superblock);
        SetupPercent(100);
    }

    #endregion

    #region Others Methods

    private void VerifySuperblockConstants(
        ExtSuperblock sb)
    {
        // A free count larger than its total cannot occur in a consistent file system, so each
        // such pair raises its own warning.
        if (sb.CommonFields.s_inodes_count < sb.CommonFields.s_free_inodes_count)
        {
            Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_Ext_VerifySuperblockConstants_TotalInodesLessThanFreeInodes"));
        }

        if (sb.CommonFields.s_blocks_count < sb.CommonFields.s_free_blocks_count)
        {
            Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_Ext_VerifySuperblockConstants_TotalBlockLessThanFreeInodes"));
        }

        // The error-behaviour value must lie in the inclusive range from `EXT2_ERRORS_CONTINUE` to
        // `EXT2_ERRORS_PANIC`; the offending value is passed into the message.
        if (sb.CommonFields.s_errors is < ExtConstants.EXT2_ERRORS_CONTINUE or > ExtConstants.EXT2_ERRORS_PANIC)
        {
            Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_Ext_VerifySuperblockConstants_BehaviourWhenDetectingErrorsHasInValidValue", sb.CommonFields.s_errors.ToString()));
        }

        // Only an upper bound is checked here, with `EXT2_OS_LITES` as the highest accepted
        // creator OS.
        if (sb.CommonFields.s_creator_os > ExtConstants.EXT2_OS_LITES)
        {
            Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_Ext_VerifySuperblockConstants_OSHasInValidValue", sb.CommonFields.s_creator_os.ToString()));
        }

        // The timestamp, hash and feature checks use extended fields and run only for the dynamic
        // revision; any revision other than dynamic or good-old gets a revision warning instead.
        if (sb.RevisionLevel == ExtHelper.EXT_DYNAMIC_REV)
        {
            // Each last-mount, last-write and last-check time that is earlier than the creation
            // time is reported separately.
            if (sb.CommonFields.s_mtime < sb.ExtendedFields.s_mkfs_time)
            {
                Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_Ext_VerifySuperblockConstants_LastMountTimeLessThanCreatedTime"));
            }

            if (sb.CommonFields.s_wtime < sb.ExtendedFields.s_mkfs_time)
            {
                Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_Ext_VerifySuperblockConstants_LastWriteTimeLessThanCreatedTime"));
            }

            if (sb.CommonFields.s_lastcheck < sb.ExtendedFields.s_mkfs_time)
            {
                Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_Ext_VerifySuperblockConstants_LastCheckTimeLessThanCreatedTime"));
            }

            if (sb.ExtendedFields.s_def_hash_version > 5)
            {
                Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_Ext_VerifySuperblockConstants_HashAlgorithmInValidValue", sb.ExtendedFields.s_def_hash_version.ToString()));
            }

            // A warning is raised when the sparse-superblock read-only-compatible flag is clear.
            if ((sb.ExtendedFields.s_feature_ro_compat & ExtHelper.EXT_FEATURE_RO_COMPAT_SPARSE_SUPERBLOCK) != ExtHelper.EXT_FEATURE_RO_COMPAT_SPARSE_SUPERBLOCK)
            {
                Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_Ext_VerifySuperblockConstants_SparseSuperblocksIsNotSet"));
            }
        }
        else if (sb.RevisionLevel != ExtHelper.EXT_GOOD_OLD_REV)
        {
            Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_Ext_VerifySuperblockConstants_RevisionHasInValidValue", sb.RevisionLevel.ToString()));
        }
    }

    private void VerifySuperblock(
        ExtSuperblock sb)
    {
        // Boot record
        if (!sb.SpaceForBootRecordDataSkipped)
        {
            // The buffer is at least two sectors long even when clusters are smaller. With
            // 512-byte clusters it is 1024 bytes filled by two clusters; with 4096-byte clusters
            // it is one cluster of 4096 bytes.
            var segment = new Segment(Math.Max(Space.ClusterSize, TWO_SECTORS));

            // The first cluster is the byte offset of the file-system start divided by the cluster
            // size, truncated. The cluster count is two sectors divided by the cluster size,
            // rounded up.
            Space.ReadClusters(ExtHelper.SECTOR_SIZE * __ExtStart / Space.ClusterSize, (uint)Math.Ceiling((double)TWO_SECTORS / Space.ClusterSize), segment);
            // Only the first `TWO_SECTORS` bytes of the buffer are tested; a single nonzero byte
            // triggers the warning.
            if (Helper.GetByteArray(segment).Take(TWO_SECTORS).Any(b => b != 0))
            {
                Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_Ext_First1024bytesContainsSomeData"));
            }

            segment.Dispose();
        }

        // Slack space
        var slackSpace = (int)sb.BlockSize - 2 * TWO_SECTORS;

        if (slackSpace > 0)
        {
            // Slack starts four sectors after the file-system start, which is after both the boot
            // area and the superblock.
            var slackStart = ExtHelper.SECTOR_SIZE * (__ExtStart + 4);
            // This is the position of the slack start inside its first cluster, and the test later
            // skips this many bytes of the buffer.
            var slackOffset = (int)(slackStart % Space.ClusterSize);
            // Enough clusters are read to cover both the offset and the slack length, rounded up.
            var slackClusterCount = (uint)Math.Ceiling((double)(slackOffset + slackSpace) / Space.ClusterSize);

            var segment = new Segment(slackClusterCount * Space.ClusterSize);

            // Sector extStart + 4 lies 2048 bytes past the start; with extStart 0 and 4096-byte
            // clusters this is byte 2048 of cluster 0, where the test starts.
            Space.ReadClusters(slackStart / Space.ClusterSize, slackClusterCount, segment);
            // The test covers at most `2 * TWO_SECTORS` bytes starting at `slackOffset`, and any
            // nonzero byte raises the warning.
            if (Helper.GetByteArray(segment).Skip(slackOffset).Take(2 * TWO_SECTORS).Any(b => b != 0))
            {
                Emit(ESpaceCheckerMessageType.FscmtWarning, Str.Get("Diagnostics_FileSystems_Ext_SuperblockSlackSpaceContainData"));
            }

            segment.Dispose();
        }
    }

    #endregion
}
