/*
 * Maps a file's extent records, supplied by a subclass, onto file-system blocks so it can read the
 * file's contents, report its clusters and turn file offsets into absolute byte positions.
 * FillGapInRecords pads the records with hole records, whose block number is ulong.MaxValue, so
 * that together they cover the file from block 0 with no gaps. Size, RecordPreSum and ReadData
 * work on this padded list, while GetUsedClusters, ReadAllExtents and GetAbsoluteByte use the raw
 * Records. The padded list and its running sums are rebuilt lazily on every access, so Records is
 * enumerated again each time.
 */
using Common;
using NetFSTools.XFS.BPlusTree;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NetFSTools.XFS.INode;

public abstract class XFSExtent : XFSDataFork
{
	protected XFSClusterSpace __XFSSpace;

	private uint __BlockSize { get; }

	private ulong __FileSize { get; }

	public abstract IEnumerable<XFSExtentRecord> Records { get; }

	/// <summary>
	/// Recomputed on every read, with nothing cached.
	/// </summary>
	private IEnumerable<ulong> __RecordPreSum => RecordPreSum();

	private IEnumerable<XFSExtentRecord> __InternalRecords => FillGapInRecords();

	public override ulong Size
	{
		// Counts whole blocks, holes included, so a 10000-byte file with 4096-byte blocks whose
		// padded records cover its 3 blocks reports 12288.
		get => __InternalRecords.Aggregate(0UL, (ulong current, XFSExtentRecord record) => current + record.SizeInBytes((int)__BlockSize));
	}

	protected XFSExtent(XFSClusterSpace xfsSpace, ulong fileSize)
	{
		this.__XFSSpace = xfsSpace;
		this.__BlockSize = this.__XFSSpace.ClusterSize;
		this.__FileSize = fileSize;
	}

	/// <summary>
	/// Yields the records in order, inserting hole records before the first one, between any two
	/// that don't touch, and after the last one up to the file's length. It assumes Records is
	/// ordered by file offset. Example: a 10000-byte file with 4096-byte blocks gives fileBlocks 3;
	/// a single record at block 1 of 1 block yields a hole at 0 for 1, the record, then a hole at 2
	/// for 1.
	/// </summary>
	private IEnumerable<XFSExtentRecord> FillGapInRecords()
	{
		ulong fileBlocks = (this.__FileSize + this.__BlockSize - 1) / this.__BlockSize;
		if (!this.Records.Any())
		{
			// With no records the whole file is one hole; a zero-length file yields nothing.
			if (fileBlocks > 0)
			{
				yield return new XFSExtentRecord(0, 0, ulong.MaxValue, fileBlocks);
			}

			yield break;
		}

		XFSExtentRecord previousRecordWithData = this.Records.First();

		if (previousRecordWithData.FileOffsetInBlocks != 0)
		{
			XFSExtentRecord newHole = new XFSExtentRecord(0, 0, ulong.MaxValue, previousRecordWithData.FileOffsetInBlocks);

			yield return newHole;
		}

		yield return previousRecordWithData;
		foreach (XFSExtentRecord record in this.Records.Skip(1))
		{
			ulong expectedFileOffset = previousRecordWithData.FileOffsetInBlocks + previousRecordWithData.FileSystemBlockCount;

			if (expectedFileOffset != record.FileOffsetInBlocks)
			{
				XFSExtentRecord newHole = new XFSExtentRecord(0, expectedFileOffset, ulong.MaxValue, record.FileOffsetInBlocks - expectedFileOffset);
				yield return newHole;
			}

			yield return record;

			previousRecordWithData = record;
		}

		// The tail hole covers blocks the file size claims past the last record.
		ulong endOfRecords = previousRecordWithData.FileOffsetInBlocks + previousRecordWithData.FileSystemBlockCount;
		if (endOfRecords < fileBlocks)
		{
			yield return new XFSExtentRecord(0, endOfRecords, ulong.MaxValue, fileBlocks - endOfRecords);
		}
	}

	/// <summary>
	/// Each value is the byte offset where the matching padded record ends, so three 1-block
	/// records of 4096 bytes give 4096, 8192 and 12288. ReadData uses these to find records by byte
	/// position.
	/// </summary>
	private IEnumerable<ulong> RecordPreSum()
	{
		ulong sum = 0;
		foreach (XFSExtentRecord record in this.__InternalRecords)
		{
			sum = record.SizeInBytes((int)this.__BlockSize) + sum;
			yield return sum;
		}
	}

	public override ExtentList GetUsedClusters(FSFileAbortToken abortHelper)
	{
		// The function converts the record entries into a list of D-Addresses to published the file's used clusters.
		// The extent table references FS Clusters (the logical cluster index of the file), the code is keeping it
		// in the D-Address format (the extents) for future use (see class ExtentList).
		ExtentList mapping = new ExtentList();
		// Only Records are mapped, so holes produce no clusters.
		foreach (XFSExtentRecord record in this.Records)
		{
			// An abort discards the partial mapping and returns an empty list.
			if (abortHelper.IsAborted)
				return new ExtentList();

			// The record's block number is split into an allocation group and a block within it,
			// then turned into a linear device block using the group size.
			uint agNumber = XFSClusterSpace.FSBlockToAGNumber(record.FileSystemBlockNumber, this.__XFSSpace.Superblock);
			uint relativeAGBlock = XFSClusterSpace.FSBlockToAGBlock(record.FileSystemBlockNumber, this.__XFSSpace.Superblock);
			ulong deviceBlockNumber = (ulong)XFSClusterSpace.AGBlockToRawFSBlock(agNumber, relativeAGBlock, this.__XFSSpace.Superblock.AllocationGroupSizeInBlocks);

			mapping.AddMapping(record.FileOffsetInBlocks, deviceBlockNumber, record.FileSystemBlockCount);
		}

		return mapping;
	}

	public override void ReadData(ulong startPos, uint byteCount, Segment destination)
	{
		Check.Requires(startPos + byteCount <= Size);
		Check.Requires(destination.Size >= byteCount);
		uint blockSize = this.__XFSSpace.ClusterSize;
		int bytesLeft = (int)byteCount;
		int offsetInBlock = (int)(startPos % blockSize);

		List<ulong> recordPreSumList = this.__RecordPreSum.ToList();
		// The first record ending after startPos is the one that holds it, and logicalOffset
		// becomes that record's starting byte.
		int startPosRecord = recordPreSumList.FindIndex(r => r > startPos);
		ulong logicalOffset = startPosRecord > 0 ? recordPreSumList[startPosRecord - 1] : 0;
		List<XFSExtentRecord> records = this.__InternalRecords.Skip(startPosRecord).ToList();
		int dstOffset = 0;
		for (int i = 0; i < records.Count && bytesLeft > 0; i++)
		{
			XFSExtentRecord record = records[i];
			int blocksInRecord = (int)record.FileSystemBlockCount;
			ulong rawFSBlockNumber = record.FileSystemBlockNumber;
			int blockIndexInRecord = Math.Max(0, (int)(startPos - logicalOffset) / (int)blockSize);       // index of cluster block
			int minBlocks = 1;                                                                         // minimum of 1
			int blocksLeftInRecord = blocksInRecord - blockIndexInRecord;                                                                   // number of clusters left in the extent
			int blocksForBytesLeft = bytesLeft / (int)blockSize + (bytesLeft % (int)blockSize > 0 ? 1 : 0);                                     // bytes left convert to number clusters, add cluster when there is an overhanging
			// A nonzero start offset spans one more block. With startPos 5000, 4000 bytes and
			// 4096-byte blocks, offsetInBlock is 904 and 1 block covers the bytes, plus 1 gives 2
			// blocks: 3192 bytes come from the first and 808 from the second.
			int extraBlockForOffset = offsetInBlock == 0 ? 0 : 1;
			int blocksToRead = Math.Max(minBlocks, Math.Min(blocksLeftInRecord, blocksForBytesLeft + extraBlockForOffset));

			// Hole records are read as zeros without touching the disk.
			if (rawFSBlockNumber == ulong.MaxValue)
			{
				for (int j = 0; j < blocksToRead && bytesLeft > 0; j++)
				{
					int startInBlock = offsetInBlock;
					int bytesToCopy = (int)Math.Min(blockSize - startInBlock, bytesLeft);
					destination.FillZero((uint)dstOffset, (uint)bytesToCopy);
					bytesLeft -= bytesToCopy;
					dstOffset += bytesToCopy;
					// Only the first block copied starts mid-block; every later block starts at 0.
					offsetInBlock = 0;
				}
			}
			else
			{
				ulong startLCN = rawFSBlockNumber + (ulong)blockIndexInRecord;
				for (ulong cluster = startLCN; cluster < startLCN + (ulong)blocksToRead && bytesLeft > 0; cluster++)
				{
					int bytesCopiedFromBlock = 0;
					// A partial block is read into a pooled block-sized buffer and only the needed
					// range is copied; full blocks are read straight into the destination slice.
					if (offsetInBlock > 0 || bytesLeft < blockSize)
					{
						bytesCopiedFromBlock = (int)this.__XFSSpace.BlockSizeBufferPool.AllocateAndFree(buffer =>
						{
							this.__XFSSpace.ReadFSBlock(cluster, buffer);
							ulong amountToCopy = Math.Min(buffer.Size - (ulong)offsetInBlock, (ulong)bytesLeft);
							destination.FillFrom(buffer, (uint)offsetInBlock, (uint)dstOffset, (uint)amountToCopy);
							return amountToCopy;
						});
						offsetInBlock = 0;
					}
					else
					{
						bytesCopiedFromBlock = (int)Math.Min(blockSize, bytesLeft);
						this.__XFSSpace.ReadFSBlock(cluster, destination.Slice((ulong)dstOffset, (ulong)bytesCopiedFromBlock));
					}

					bytesLeft -= bytesCopiedFromBlock;
					dstOffset += bytesCopiedFromBlock;
				}
			}

			// Moves logicalOffset to this record's end, which is where the next record starts.
			logicalOffset = recordPreSumList[startPosRecord + i];
		}
	}

	/// <summary>
	/// Lazily yields one segment from the factory per block of each data record, filled by
	/// ReadFSBlock. Hole blocks are skipped, so the sequence holds only blocks stored on disk.
	/// </summary>
	public IEnumerable<XFSExtentRecordWithMappedData> ReadAllExtents(Func<Segment> factory)
	{
		foreach (XFSExtentRecord record in this.Records)
		{
			ulong startBlockIndex = 0;

			while (startBlockIndex < record.FileSystemBlockCount)
			{
				if (record.FileSystemBlockNumber != ulong.MaxValue)
				{
					Segment segment = factory();
					__XFSSpace.ReadFSBlock(record.FileSystemBlockNumber + startBlockIndex, segment);

					yield return new XFSExtentRecordWithMappedData(record, segment);
				}

				startBlockIndex++;
			}
		}
	}

	public override long GetAbsoluteByte(long relativeByte)
	{
		ulong fileBlock = (ulong)relativeByte / this.__BlockSize;
		// First throws if the byte falls in a hole or past the last record, because only data
		// records are searched.
		XFSExtentRecord record = this.Records.First(r => r.FileOffsetInBlocks <= fileBlock && fileBlock < r.FileOffsetInBlocks + r.FileSystemBlockCount);
		ulong fsBlock = record.FileSystemBlockNumber + (fileBlock - record.FileOffsetInBlocks);
		ulong rawBlock = XFSClusterSpace.AGBlockToRawFSBlock(XFSClusterSpace.FSBlockToAGNumber(fsBlock, this.__XFSSpace.Superblock),
			XFSClusterSpace.FSBlockToAGBlock(fsBlock, this.__XFSSpace.Superblock), this.__XFSSpace.Superblock.AllocationGroupSizeInBlocks);
		// Block size divided by sectors per block is bytes per sector, and this is multiplied by
		// what GetAbsoluteSector gives for the raw block. The byte offset within the block is then
		// added; for example, relativeByte 10000 with 4096-byte blocks is file block 2 plus 1808.
		return this.__XFSSpace.GetAbsoluteSector((long)rawBlock) * (this.__BlockSize / this.__XFSSpace.GetSectorsPerBlock()) + relativeByte % this.__BlockSize;
	}
}
