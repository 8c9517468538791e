/*
 * Recognises an ext superblock and classifies it as ext2, ext3 or ext4 from its revision level and
 * feature flags. GetPartitionType and the constructor apply the same classification. The
 * constructor first rejects superblocks that fail IsExtBootSector, then works out the volume size
 * in sectors. The static checks can also be called on their own, as the validator does, without
 * building an instance.
 */
using System;
using Common;

namespace NetFSTools.Ext;

public class ExtBootSector
{
	public static FileSystemType.EXT GetPartitionType(Segment seg)
	{
		ExtSuperblock sb = new ExtSuperblock(seg);
		if (sb.RevisionLevel == ExtConstants.EXT2_GOOD_OLD_REV)
		{
			return FileSystemType.EXT.EXT2;
		}
		if (sb.RevisionLevel == ExtConstants.EXT2_DYNAMIC_REV)
		{
			// Ext4 is chosen only when the journal-device incompat bit is clear and both ro_compat
			// and incompat have bits inside their unsupported masks. A dynamic-revision superblock
			// that matches neither this test nor the ext3 one falls through to ext2.
			if (!((sb.ExtendedFields.s_feature_incompat & ExtConstants.EXT3_FEATURE_INCOMPAT_JOURNAL_DEV) == ExtConstants.EXT3_FEATURE_INCOMPAT_JOURNAL_DEV) && (sb.ExtendedFields.s_feature_ro_compat & ExtConstants.EXT3_FEATURE_RO_COMPAT_UNSUPPORTED) != 0 && (sb.ExtendedFields.s_feature_incompat & ExtConstants.EXT3_FEATURE_INCOMPAT_UNSUPPORTED) != 0)
			{
				return FileSystemType.EXT.EXT4;
			}
			if ((sb.ExtendedFields.s_feature_compat & ExtConstants.EXT3_FEATURE_COMPAT_HAS_JOURNAL) == ExtConstants.EXT3_FEATURE_COMPAT_HAS_JOURNAL && (sb.ExtendedFields.s_feature_ro_compat & ExtConstants.EXT3_FEATURE_RO_COMPAT_UNSUPPORTED) == 0 && (sb.ExtendedFields.s_feature_incompat & ExtConstants.EXT3_FEATURE_INCOMPAT_UNSUPPORTED) == 0)
			{
				return FileSystemType.EXT.EXT3;
			}
		}
		return FileSystemType.EXT.EXT2;
	}

	public static bool IsExtBootSector(Segment seg)
	{
		if (seg == null)
		{
			throw new ArgumentNullException($"IsExtBootSector() method. {seg} Segment is null");
		}
		ExtSuperblock sb = new ExtSuperblock(seg);
		return IsExtBootSector(sb.CommonFields);
	}

	public static bool IsExtBootSector(ExtSuperblockFields superblock)
	{
		double blockGroupCount = (double)superblock.s_blocks_count / (double)superblock.s_blocks_per_group;
		// s_log_block_size is a shift applied to 1024: 0 gives 1024-byte blocks and 2 gives
		// 4096-byte blocks.
		uint blockSize = (uint)(1024 << (int)superblock.s_log_block_size);
		if (superblock.s_blocks_count > (double)superblock.s_blocks_per_group * blockGroupCount)
		{
			return false;
		}
		// With 1024-byte blocks the superblock fills block 1, so the first data block must be 1;
		// larger block sizes must start data at block 0.
		if (blockSize == 1024)
		{
			if (superblock.s_first_data_block != 1)
			{
				return false;
			}
		}
		else if (blockSize > 1024 && superblock.s_first_data_block != 0)
		{
			return false;
		}
		if (superblock.s_magic != ExtConstants.EXT2_SUPER_MAGIC)
		{
			return false;
		}
		return true;
	}

	private readonly long __NumberOfSectors;

	public long NumberOfSectors => __NumberOfSectors;

	private readonly ExtType __ExtType;

	public ExtType ExtType => __ExtType;

	public ExtBootSector(Segment seg)
	{
		if (seg == null)
		{
			throw new ArgumentNullException($"ExtBootSector.Segment {seg} is null");
		}
		ExtSuperblock sb = new ExtSuperblock(seg);
		if (!IsExtBootSector(sb.CommonFields))
		{
			throw new Exception("Boot sector of the Ext partition is not valid.");
		}
		// Block count times block size gives bytes, which are then divided by the sector size. For
		// example, 262144 blocks of 4096 bytes is 1073741824 bytes, or 2097152 sectors with a
		// 512-byte sector.
		__NumberOfSectors = (long)((ulong)sb.CommonFields.s_blocks_count * (ulong)(uint)(1024 << (int)sb.CommonFields.s_log_block_size)) / ExtHelper.SECTOR_SIZE;
		// A revision level other than the two tested here leaves __ExtType at its default value.
		if (sb.RevisionLevel == ExtConstants.EXT2_GOOD_OLD_REV)
		{
			__ExtType = ExtType.Ext2;
			return;
		}
		if (sb.RevisionLevel == ExtConstants.EXT2_DYNAMIC_REV)
		{
			if (!((sb.ExtendedFields.s_feature_incompat & ExtConstants.EXT3_FEATURE_INCOMPAT_JOURNAL_DEV) == ExtConstants.EXT3_FEATURE_INCOMPAT_JOURNAL_DEV) && (sb.ExtendedFields.s_feature_ro_compat & ExtConstants.EXT3_FEATURE_RO_COMPAT_UNSUPPORTED) != 0 && (sb.ExtendedFields.s_feature_incompat & ExtConstants.EXT3_FEATURE_INCOMPAT_UNSUPPORTED) != 0)
			{
				__ExtType = ExtType.Ext4;
				return;
			}
			if ((sb.ExtendedFields.s_feature_compat & ExtConstants.EXT3_FEATURE_COMPAT_HAS_JOURNAL) == ExtConstants.EXT3_FEATURE_COMPAT_HAS_JOURNAL && (sb.ExtendedFields.s_feature_ro_compat & ExtConstants.EXT3_FEATURE_RO_COMPAT_UNSUPPORTED) == 0 && (sb.ExtendedFields.s_feature_incompat & ExtConstants.EXT3_FEATURE_INCOMPAT_UNSUPPORTED) == 0)
			{
				__ExtType = ExtType.Ext3;
				return;
			}
			__ExtType = ExtType.Ext2;
		}
	}
}
