/*
 * Runs an XFS superblock consistency check as a stoppable, pausable job. JobProc opens the file
 * system over the whole cluster space and announces the step. CheckSuperblock then compares
 * related fields and emits a warning for each mismatch, and progress is set afterwards. None of
 * the checks stops the run, so several failures produce several warnings; the realtime warning can
 * come from more than one check.
 */
using Common;
using NetFSTools.Space;
using NetFSTools.XFS.FileSystem;
using System;


namespace NetFSTools.XFS;

[ManageableJobStopable, ManageableJobPausable]
public class XFSChecker : BaseSpaceCheckerJob
{
	public XFSChecker(IClusterSpace space, int reportPeriod)
		: base(space, 1u, reportPeriod)
	{
	}

	///<inheritdoc/>
	protected override void JobProc(object context)
	{
		// The file system spans from cluster 0 across Space.ClusterCount clusters.
		XFSFileSystem xfsFs = new XFSFileSystem(Space, 0ul, Space.ClusterCount);

		Emit(ESpaceCheckerMessageType.FscmtNotify, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock"));
		CheckSuperblock(xfsFs.Superblock);

		SetupPercent(100u);
	}

	private void CheckSuperblock(XFSSuperblock sb)
	{
		if (sb.InProgress != 0)
		{
			Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock_InProgress"));
		}

		// Sector size must equal 2 to the power SectorLog, so SectorLog 9 needs 512; the expected
		// value is passed into the message.
		if (sb.SectorSize != 1 << sb.SectorLog)
		{
			Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock_InvalidSectorSize",
				(1 << sb.SectorLog).ToString()));
		}

		if (sb.BlockSize != 1 << sb.BlockLog)
		{
			Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock_BlockSizeAndBlockLogAreNotEqual"));
		}

		// Data blocks may not exceed the capacity of all groups, so 4 groups of 1000 blocks allow
		// at most 4000.
		if (sb.DataBlocks > ((ulong)sb.AllocationGroupSizeInBlocks * sb.AllocationGroupCount))
		{
			Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock_DataBlocksTooMany"));
		}

		// All groups but the last must be full, and the last must hold at least 64 blocks. With 4
		// groups of 1000, fewer than 3064 data blocks warns.
		if (sb.DataBlocks < ((ulong)sb.AllocationGroupSizeInBlocks * (sb.AllocationGroupCount - 1) + 64))
		{
			Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock_DataBlocksTooFew"));
		}

		// Finds the ceiling log2 of the group size, so 1000 blocks gives 10, which must match the
		// stored log.
		int agBlocksLog = 0;
		while ((1ul << agBlocksLog) < sb.AllocationGroupSizeInBlocks) agBlocksLog++;
		if (sb.BlocksPerAllocationGroupLog != agBlocksLog)
		{
			Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock_InconsistentGeometryInformation"));
		}

		// Inode size must lie between 256 and 2048 bytes and equal 2 to the power InodeLog.
		// BlockLog minus InodeLog must give the inodes-per-block log, so 4096-byte blocks (12)
		// with 512-byte inodes (9) need 3.
		if (sb.InodeSizeInBytes < 256
			|| sb.InodeSizeInBytes > 2048
			|| sb.InodeLog < 8
			|| sb.InodeLog > 11
			|| sb.InodeSizeInBytes != (1 << sb.InodeLog)
			|| sb.LogRaidStripe > 262144
			|| (sb.BlockLog - sb.InodeLog) != sb.InodesPerBlockLog)
		{
			Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock_InconsistentInodes"));
		}

		// A log stripe above 1 must be a whole multiple of the block size.
		if (sb.LogRaidStripe > 1 && (sb.LogRaidStripe % sb.BlockSize) != 0)
		{
			Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock_InconsistentLogGeometry"));
		}

		// Log sector fields are checked only when version bit 0x0800 is set. The log must lie
		// between 9 and 15, and the size must equal 2 to that power.
		if ((sb.FileSystemVersion & 0x0800) == 0x0800)
		{
			if (sb.LogSectorSizeLog < 9
				|| sb.LogSectorSizeLog > 15
				|| sb.LogSectorSize != (1 << sb.LogSectorSizeLog))
			{
				Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock_InvalidNonStandartSectorSize"));
			}
		}

		// The realtime extent size in bytes must lie between 4 KiB and 1 GiB. This is tested even
		// when there are no realtime blocks.
		if (sb.RealTimeExtentBlocks * sb.BlockSize > 1073741824
			|| sb.RealTimeExtentBlocks * sb.BlockSize < 4096)
		{
			Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock_InconsistentRealtime"));
		}

		if (sb.RealTimeBlocks == 0)
		{
			if (sb.RealTimeExtents != 0
				|| sb.RealTimeBitmapBlocks != 0
				|| sb.ExtentLog != 0
				|| sb.FreeReadExtentInFS != 0)
			{
				Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock_InconsistentRealtime"));
			}
		}
		else
		{
			// The zero test comes first, so the division is never by zero. Integer division
			// applies: 100 blocks with 3 per extent expects 33 extents.
			if (sb.RealTimeExtentBlocks == 0 || (sb.RealTimeBlocks / sb.RealTimeExtentBlocks) != sb.RealTimeExtents)
			{
				Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock_InconsistentRealtime"));
			}
		}

		if (sb.MaxSpacePercentageForInode > 100)
		{
			Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock_PercentageOverflow"));
		}

		if ((sb.FileSystemVersion & 0x0100) == 0x0100)
		{
			// With version bit 0x0100 set, a width needs a stripe unit, and the unit must divide
			// the group size.
			if (sb.RaidStripe == 0 && sb.RaidWidth != 0
				|| (sb.RaidStripe != 0 && (sb.AllocationGroupSizeInBlocks % sb.RaidStripe) != 0))
			{
				Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock_BadStripeUnit"));
			}

			// The width must then be nonzero and a multiple of the unit.
			if ((sb.RaidStripe != 0 && sb.RaidWidth == 0)
				|| (sb.RaidWidth != 0 && sb.RaidStripe != 0 && (sb.RaidWidth % sb.RaidStripe) != 0))
			{
				Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock_BadStripeWidth"));
			}
		}
		else if (sb.RaidStripe != 0 && sb.RaidWidth != 0)
		{
			// Without the bit, having both unit and width set is itself inconsistent.
			Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock_BadStripeWidth"));
		}

		// BlockLog plus DirectoryLog above 16 warns, so 12 + 5 = 17 fails.
		if (sb.BlockLog + sb.DirectoryLog > 16)
		{
			Emit(ESpaceCheckerMessageType.FscmtWarning, Common.Str.Get("Diagnostics_FileSystems_XFS_VerifySuperblock_IncosistentDirectory"));
		}
	}
}
