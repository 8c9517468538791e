using System;
using Common;
using NetFSTools.XFS.INode;
using System.Runtime.InteropServices;

namespace NetFSTools.XFS;

/// <summary>
/// Marshalled from disk in field order with no padding, so each field's type and position must
/// match the on-disk layout. Reordering or resizing a field shifts every later field. Properties
/// and constants take no space in the layout.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public readonly struct XFSSuperblock
{
	public readonly uint MagicNumber; //"XFSB"

	public readonly uint BlockSize;  //Fundamental filesystem block/directory unit

	public readonly ulong DataBlocks;  //Count Blocks in the filesystem

	public readonly ulong RealTimeBlocks; //Count of realtime blocks in the filesystem

	public readonly ulong RealTimeExtents; //Count of realtime extents in the filesystem

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	public readonly byte[] UUID; //File system unique identifier

	public readonly ulong LogStartBlock;  //Filesystem block where the journal remains

	public readonly ulong RootInode;  //Root inode number

	public readonly ulong BitmapInodeForRealTimeExtents;

	public readonly ulong SummaryInodeForRealTimeBitmap;

	public readonly uint RealTimeExtentBlocks; //The RT extents are only useful for file data

	public readonly uint AllocationGroupSizeInBlocks; //Number of blocks in each allocation group (consistent of one or more blocks)

	public readonly uint AllocationGroupCount; //Number of allocation groups

	public readonly uint RealTimeBitmapBlocks; //Block count for freespace bitmap for RT

	public readonly uint LogBlocks;   //Block count allocated for the journal

	public readonly ushort FileSystemVersion; //The version of the file system is three, four or five.

	public readonly ushort SectorSize;  //Basic unit of IO Geometry

	public readonly ushort InodeSizeInBytes;

	public readonly ushort InodesPerBlock;  //number of inodes per block

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
	public readonly byte[] FileSystemName;  //File system name

	public readonly byte BlockLog;  //Log base 2 of fundamental filesystem block/directory unit

	public readonly byte SectorLog; //Log base 2 of Basic unit of IO Geometry

	public readonly byte InodeLog;

	public readonly byte InodesPerBlockLog;  //logarithm of number of inodes per block

	public readonly byte BlocksPerAllocationGroupLog;

	public readonly byte ExtentLog;   //Log base 2 of number of blocks in per real-time extent

	public readonly byte InProgress;  //Shows if the superblock is current.

	public readonly byte MaxSpacePercentageForInode;  //Percentage limit of space that can be used for the inodes

	public readonly ulong InodesAllocatedInFS;  //Inode count

	public readonly ulong InodesFreeInFS;  //Count of free inodes

	public readonly ulong FreeDataBlockInFS;

	public readonly ulong FreeReadExtentInFS;

	public readonly ulong InodeForUserQuotas; //Inode number of user file space quota

	public readonly ulong InodeForGroup;  //Inode number of group file space quota

	public readonly ushort QuotaFlag;

	public readonly byte MiscellaneousFlags;

	public readonly byte Reserved;

	public readonly uint InodeChunk;  //Contains a the start of an inode chunk

	public readonly uint RaidStripe;  //Volume stripe or raid unit only relevant to non-root filesystems

	public readonly uint RaidWidth;   //Volume stripe or raid width this is if the fs have multiple data disks

	public readonly byte DirectoryLog;

	#region If file system have the flag "XFS_SB_VERSION2_FTYPE" XFS_SB_VERSION4_HASDWFLAG

	public readonly byte LogSectorSizeLog;  //Sector size with log base 2

	public readonly ushort LogSectorSize;  //log sector size

	public readonly uint LogRaidStripe;

	#endregion

	#region If file system have the flag "XFS_SB_VERSION2_FTYPE" and or "XFS_SB_VERSION_MOREBITSBIT" is set

	public readonly uint Features2;  // Bit-array

	public readonly uint BadFeatures2;

	#endregion

	#region If any of these flag is set "Bad2" XFS_SB_VERSION2_FTYPE

	public readonly uint ReadWriteCompatibleFeatureFlags;

	public readonly uint ReadOnlyCompatibleFeatureFlags;

	public readonly uint ReadWriteIncompatibleFeatureFlags;

	#endregion

	#region Inode V5 - Attribute
	/// <summary>
	/// Integer division: 4096-byte blocks with 512-byte sectors give 8. A zero SectorSize throws.
	/// </summary>
	public int BlockSizeInSectors => (int)(BlockSize / SectorSize);
	/// <summary>
	/// The low four bits hold the version number.
	/// </summary>
	public int ParsedFileSystemVersion => FileSystemVersion & XFS_SB_VERSION_NUMBITS;
	public bool IsFileSystemV5 => ParsedFileSystemVersion == 5;

	/// <summary>
	/// Version 5 inodes carry a larger header, 176 bytes instead of 100.
	/// </summary>
	public int InodeHeaderSizeInBytes => IsFileSystemV5 ? 176 : 100;
	private bool __DirsHaveFileTypeFlag => (ReadWriteIncompatibleFeatureFlags & XFS_SB_FEAT_INCOMPAT_FTYPE) != 0x0;
	private bool __VersionHasMoreBits => IsFileSystemV5 || (FileSystemVersion & XFS_SB_VERSION_MOREBITSBIT) != 0;
	/// <summary>
	/// Version 5 can signal file types through the incompatible feature flag. Features2 also
	/// counts, but only for version 5 or when the more-bits flag is set.
	/// </summary>
	public bool HasFileType => (IsFileSystemV5 && __DirsHaveFileTypeFlag)
							   || (__VersionHasMoreBits && (Features2 & XFS_SB_VERSION2_FTYPE) != 0);
	#endregion

	#region Constant 
	private const ushort XFS_SB_VERSION_NUMBITS = 0x000F;
	private const uint XFS_SB_VERSION2_FTYPE = 0x00000200;
	private const uint XFS_SB_FEAT_INCOMPAT_FTYPE = (1 << 0);
	private const uint XFS_SB_VERSION_MOREBITSBIT = 0x8000;
	#endregion
}
