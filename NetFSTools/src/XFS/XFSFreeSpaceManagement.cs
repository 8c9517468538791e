/*
 * Reads every allocation group's free-space header and derives the partition's free and occupied
 * sector ranges from the free-space B+ trees that the headers point to. Create must run first,
 * reading and checking one header per group. GetAbsoluteAddressedFreeBlocks walks each group's
 * tree on every call and yields free ranges as absolute sectors. The occupied ranges are the gaps
 * between those free ranges, and the lookup methods all scan these lazily computed sequences.
 */
using Common;
using NetFSTools.Space;
using NetFSTools.XFS.BPlusTree;
using NetFSTools.XFS.INode;
using System.Collections.Generic;
using System.Linq;


namespace NetFSTools.XFS;

public class XFSFreeSpaceManagement : IPartitionOccupiedSpace
{
	private List<AllocationGroupFreeSpaceBlock> __AGFreeSpaceBlocks { get; }

	private XFSClusterSpace __XFSSpace { get; }

	private const int OFFSET_IN_ALLOCATION_GROUP = 1; // Sector for AGFreeSpaceBlock offset in the AG

	private const uint AGF_MAGIC_NUMBER = 0x58414746; // "XAGF"

	public ulong ClusterSpaceStartLba { get; }

	private XFSFreeSpaceManagement(List<AllocationGroupFreeSpaceBlock> agFreeSpaceBlocks, XFSClusterSpace xfsSpace, ulong clusterSpaceStartLba)
	{
		__AGFreeSpaceBlocks = agFreeSpaceBlocks;
		__XFSSpace = xfsSpace;
		ClusterSpaceStartLba = clusterSpaceStartLba;
	}

	public static XFSFreeSpaceManagement Create(XFSClusterSpace space, ulong partitionStartSector)
	{
		ulong blocksInAllocationGroup = space.Superblock.AllocationGroupSizeInBlocks;
		long offsetInSectorsForAGBlock = (long)blocksInAllocationGroup * space.Superblock.BlockSizeInSectors;
		List<AllocationGroupFreeSpaceBlock> allocationGroups = new List<AllocationGroupFreeSpaceBlock>();

		for (int allocationGroupIndex = 0; allocationGroupIndex < space.Superblock.AllocationGroupCount; allocationGroupIndex++)
		{
			// The header lies one sector into each group: with groups of 1000 blocks and 8 sectors
			// per block, group 2's header is at sector 16001.
			BlockOfSectors agRange = new BlockOfSectors((allocationGroupIndex * offsetInSectorsForAGBlock) + OFFSET_IN_ALLOCATION_GROUP, 1L);
			Segment agFreeSpaceBlockSegment = new Segment((ulong)agRange.Count * space.Superblock.SectorSize);
			space.ReadFSSectors(agRange, agFreeSpaceBlockSegment);

			AllocationGroupFreeSpaceBlock agFreeSpaceBlock = (AllocationGroupFreeSpaceBlock)NetFSTools.HFS.Utils.CustomMarshaler.PtrToStructure(agFreeSpaceBlockSegment, typeof(AllocationGroupFreeSpaceBlock), 0);

			// A single group with a bad header aborts creation.
			if (agFreeSpaceBlock.MagicNumber != AGF_MAGIC_NUMBER)
			{
				throw new PartitionException("Invalid magic number in AllocationGroupFreeSpaceBlock");
			}

			allocationGroups.Add(agFreeSpaceBlock);
		}

		return new XFSFreeSpaceManagement(allocationGroups, space, partitionStartSector);
	}

	/// <summary> Gets all blocks of sectors from the partition that are not free. </summary>
	/// <returns> Sorted list of block of sectors. </returns>
	public IEnumerable<BlockOfSectors> GetAbsoluteAddressedOccupiedBlocks()
	{
		// Starts as an empty block at the volume start so that the first gap begins there. The
		// lambda below updates it as free blocks stream past, so the occupied ranges depend on the
		// free ranges arriving in ascending order.
		BlockOfSectors prevFreeBlock = new BlockOfSectors((long)ClusterSpaceStartLba, 0L);
		long volumeEndExclusive = (long)ClusterSpaceStartLba + (long)(__XFSSpace.Superblock.DataBlocks * __XFSSpace.GetSectorsPerBlock());
		return GetAbsoluteAddressedFreeBlocks().Select(freeBlock =>
		{
			long prevEndExclusive = prevFreeBlock.LastLBAExclusive;
			// Example: start 100, free ranges at 100 for 8 and at 200 for 16, and end 300 give
			// occupied blocks at 100 for 0, at 108 for 92, then at 216 for 84; zero-length blocks
			// appear where free ranges touch.
			BlockOfSectors occupiedBlock = new BlockOfSectors(prevEndExclusive, freeBlock.LBA - prevEndExclusive);
			prevFreeBlock = freeBlock;

			return occupiedBlock;
		})
			// Then the blocks from the last free one's end to the volume's end, once the free ones are read.
			.Concat(Enumerable.Repeat(volumeEndExclusive, 1).Select(end => new BlockOfSectors(prevFreeBlock.LastLBAExclusive, end - prevFreeBlock.LastLBAExclusive)));
	}

	public IEnumerable<BlockOfSectors> GetAbsoluteAddressedFreeBlocks()
	{
		XFSSuperblock superBlock = __XFSSpace.Superblock;

		foreach (AllocationGroupFreeSpaceBlock freeSpaceBlock in __AGFreeSpaceBlocks)
		{
			// A new tree is built for each group on every call, rooted at the group's free-space
			// root converted to a file-system block.
			XFSBPlusTree<FreeSpaceDescriptor> freeSpaceTree = XFSBPlusTree<FreeSpaceDescriptor>.Create(
				XFSClusterSpace.AGBlockToFSBlock(freeSpaceBlock.AllocationGroupNumber,  // ag number
					freeSpaceBlock.FreeSpaceBPlusTreeByBlockNumber,  // the offset within AG
					superBlock),  // super block for calc
				new AGFreeSpaceTree(freeSpaceBlock.AllocationGroupNumber, superBlock),
				__XFSSpace,
				ParseFreeSpaceDescriptor);

			foreach (FreeSpaceDescriptor freeSpaceDescriptor in freeSpaceTree.EnumRecords())
			{
				// Converts the group-relative start and count into device sectors, then shifts
				// them by the cluster space start to make them absolute.
				yield return XFSClusterSpace.AGBlockToDeviceBlock(freeSpaceBlock.AllocationGroupNumber,
					freeSpaceDescriptor.StartBlock,
					freeSpaceDescriptor.BlockCount,
					superBlock.AllocationGroupSizeInBlocks,
					__XFSSpace.GetSectorsPerBlock())
					.Shift((long)(ClusterSpaceStartLba));
			}
		}
	}

	/// <summary>
	/// Used as the tree's record parser: reads one descriptor at offset and advances offset by its
	/// marshaled size for the next record.
	/// </summary>
	private static FreeSpaceDescriptor ParseFreeSpaceDescriptor(Segment segment, ref ulong offset)
	{
		uint sizeOfStruct = (uint)System.Runtime.InteropServices.Marshal.SizeOf<FreeSpaceDescriptor>();
		FreeSpaceDescriptor record = (FreeSpaceDescriptor)NetFSTools.HFS.Utils.CustomMarshaler.PtrToStructure(segment, typeof(FreeSpaceDescriptor), (int)offset);

		offset += sizeOfStruct;

		return record;
	}

	public bool IsOccupiedSector(ulong lba)
	{
		// Recomputes all free and occupied ranges on each call.
		return GetAbsoluteAddressedOccupiedBlocks().Any(block => block.ContainsLBA((long)lba));
	}

	public BlockOfSectors FindLinearBlockFrom(ulong absoluteStartLba, ClusterState state)
	{
		// Takes the first block that holds the LBA or starts after it. A block that holds it is
		// trimmed to begin at the LBA: a free block at 200 for 16 asked at 205 gives 205 for 11,
		// while asking at 150 gives the whole block at 200.
		BlockOfSectors block = (state == ClusterState.Free ? GetAbsoluteAddressedFreeBlocks() : GetAbsoluteAddressedOccupiedBlocks())
			.FirstOrDefault(block => block.ContainsLBA((long)absoluteStartLba) || (ulong)block.LBA > absoluteStartLba);

		if (block != null)
		{
			return block.ContainsLBA((long)absoluteStartLba) ? new BlockOfSectors((long)absoluteStartLba, block.LastLBAExclusive - (long)absoluteStartLba) : block;
		}

		// couldn't find any free block -> cluster OCCUPIED
		return new BlockOfSectors((long)absoluteStartLba, 0L);
	}

	public ulong GetOccupiedSectors()
	{
		ulong occupiedSectors = 0;

		foreach (BlockOfSectors block in GetAbsoluteAddressedOccupiedBlocks())
		{
			// Skips the zero-length blocks produced where free ranges touch.
			if (block.Count > 0)
			{
				occupiedSectors += (ulong)block.Count;
			}
		}

		return occupiedSectors;
	}
}
