using Common;
using NetFSTools.HFS.Utils;

namespace NetFSTools.XFS.INode;

/// <summary>
/// An inode read from its inode block: the core, and the data fork that follows it (local data,
/// an extent list or the root of an extent B+tree).
/// </summary>
public class XFSInode
{
	private const ushort INODE_MAGIC_NUMBER = 0x494E; // "IN"
	private const int V2_DATA_FORK_OFFSET = 100;
	private const int V3_DATA_FORK_OFFSET = 176;
	private const int EXTENT_RECORD_SIZE = 16;

	public ulong InodeNumber { get; }

	public XFSClusterSpace XFSSpace { get; }

	public XFSSuperblock Superblock => XFSSpace.Superblock;

	public XFSInodeHeader Header { get; }

	public XFSDataFork DataFork { get; }

	public XFSInode(XFSClusterSpace xfsSpace, ulong inodeNumber)
	{
		XFSSpace = xfsSpace;
		InodeNumber = inodeNumber;
		XFSSuperblock sb = xfsSpace.Superblock;

		// The inode number holds the AG number, the block in the AG and the inode in the block.
		int inodesPerBlockLog = sb.InodesPerBlockLog;
		uint agNumber = (uint)(inodeNumber >> (sb.BlocksPerAllocationGroupLog + inodesPerBlockLog));
		uint agBlock = (uint)((inodeNumber >> inodesPerBlockLog) & ((1ul << sb.BlocksPerAllocationGroupLog) - 1));
		uint inodeOffset = (uint)(inodeNumber & ((1ul << inodesPerBlockLog) - 1)) * sb.InodeSizeInBytes;

		Segment block = new Segment(sb.BlockSize);
		xfsSpace.ReadFSBlock(XFSClusterSpace.AGBlockToFSBlock(agNumber, agBlock, sb), block);
		Segment inode = block.Slice(inodeOffset, sb.InodeSizeInBytes);

		Header = (XFSInodeHeader)CustomMarshaler.PtrToStructure(inode, typeof(XFSInodeHeader));
		if (Header.MagicNumber != INODE_MAGIC_NUMBER)
		{
			throw new PartitionException("Invalid magic number in inode " + inodeNumber);
		}

		int forkOffset = Header.Version >= 3 ? V3_DATA_FORK_OFFSET : V2_DATA_FORK_OFFSET;
		int forkSize = Header.Forkoff > 0 ? Header.Forkoff << 3 : sb.InodeSizeInBytes - forkOffset;
		Segment fork = inode.Slice((ulong)forkOffset, (ulong)forkSize);

		DataFork = Header.DataForkFormat switch
		{
			XFSDataForkFormat.XFS_DINODE_FMT_LOCAL => new XFSLocalEntry(fork.Slice(0, (ulong)Header.Size), XFSClusterSpace.AGBlockToRawFSBlock(agNumber, agBlock, sb.AllocationGroupSizeInBlocks)),
			XFSDataForkFormat.XFS_DINODE_FMT_EXTENTS => new XFSExtentList(fork.Slice(0, (ulong)(Header.DataForkExtentCount * EXTENT_RECORD_SIZE)), Header.DataForkExtentCount, xfsSpace, (ulong)Header.Size),
			XFSDataForkFormat.XFS_DINODE_FMT_BTREE => new BPlusTreeExtent(fork, this, xfsSpace),
			_ => null,
		};
	}
}
