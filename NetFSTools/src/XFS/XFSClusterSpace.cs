using Common;
using Common.Pools;

namespace NetFSTools.XFS;

/// <summary>
/// The XFS volume seen in file-system blocks. Clusters are blocks in linear order (allocation group
/// after allocation group); an FS block number as XFS stores it holds the AG number above the
/// superblock's AG-block bits and the block within the AG below them.
/// </summary>
public class XFSClusterSpace : IClusterSpace
{
	private readonly IClusterSpace __Target;

	public XFSSuperblock Superblock { get; }

	/// <summary>Buffers of one file-system block.</summary>
	public ObjectPoolExtended<Segment> BlockSizeBufferPool { get; }

	/// <summary>Buffers of one directory block (a file-system block shifted by the directory log).</summary>
	public ObjectPoolExtended<Segment> DirectoryBlockBufferPool { get; }

	public XFSClusterSpace(IClusterSpace target, XFSSuperblock superblock)
	{
		__Target = target;
		Superblock = superblock;
		BlockSizeBufferPool = new ObjectPoolExtended<Segment>(() => new Segment(superblock.BlockSize));
		DirectoryBlockBufferPool = new ObjectPoolExtended<Segment>(() => new Segment(superblock.BlockSize << superblock.DirectoryLog));
	}

	public uint ClusterSize => Superblock.BlockSize;

	public ulong ClusterCount => Superblock.DataBlocks;

	public uint GetSectorsPerBlock() => Superblock.BlockSize / __Target.ClusterSize;

	public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination)
	{
		SpaceException.AssertParameters(this, startCluster, clusterCount, destination);
		__Target.ReadClusters(startCluster * GetSectorsPerBlock(), clusterCount * GetSectorsPerBlock(), destination);
	}

	public void WriteClusters(ulong startCluster, uint clusterCount, Segment source)
	{
		SpaceException.AssertParameters(this, startCluster, clusterCount, source);
		__Target.WriteClusters(startCluster * GetSectorsPerBlock(), clusterCount * GetSectorsPerBlock(), source);
	}

	public long GetAbsoluteSector(long sector) => __Target.GetAbsoluteSector(sector * GetSectorsPerBlock());

	/// <summary>Reads one block given by its XFS (AG-encoded) FS block number.</summary>
	public void ReadFSBlock(ulong fsBlock, Segment destination)
	{
		ReadClusters(AGBlockToRawFSBlock(FSBlockToAGNumber(fsBlock, Superblock), FSBlockToAGBlock(fsBlock, Superblock),
			Superblock.AllocationGroupSizeInBlocks), 1, destination);
	}

	/// <summary>Reads sectors of the superblock's sector size, counted from the start of the volume.</summary>
	public void ReadFSSectors(BlockOfSectors sectors, Segment destination)
	{
		uint targetSectorsPerSector = Superblock.SectorSize / __Target.ClusterSize;
		__Target.ReadClusters((ulong)sectors.LBA * targetSectorsPerSector, (uint)sectors.Count * targetSectorsPerSector, destination);
	}

	public static uint FSBlockToAGNumber(ulong fsBlock, XFSSuperblock superblock) =>
		(uint)(fsBlock >> superblock.BlocksPerAllocationGroupLog);

	public static uint FSBlockToAGBlock(ulong fsBlock, XFSSuperblock superblock) =>
		(uint)(fsBlock & ((1ul << superblock.BlocksPerAllocationGroupLog) - 1));

	public static ulong AGBlockToFSBlock(uint agNumber, uint agBlock, XFSSuperblock superblock) =>
		((ulong)agNumber << superblock.BlocksPerAllocationGroupLog) | agBlock;

	/// <summary>The linear block number (the cluster of this space) of a block in an AG.</summary>
	public static ulong AGBlockToRawFSBlock(uint agNumber, uint agBlock, uint agSizeInBlocks) =>
		(ulong)agNumber * agSizeInBlocks + agBlock;

	/// <summary>Blocks of an AG as sectors of the underlying space, from the start of the volume.</summary>
	public static BlockOfSectors AGBlockToDeviceBlock(uint agNumber, uint agBlock, uint blockCount, uint agSizeInBlocks, uint sectorsPerBlock) =>
		new BlockOfSectors((long)(AGBlockToRawFSBlock(agNumber, agBlock, agSizeInBlocks) * sectorsPerBlock), (long)blockCount * sectorsPerBlock);
}
