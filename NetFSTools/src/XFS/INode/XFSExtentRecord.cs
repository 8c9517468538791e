using Common;
using NetFSTools.HFS.Utils;

namespace NetFSTools.XFS.INode;

/// <summary>
/// One 128-bit extent record of a data fork (bmbt record), big-endian: the unwritten flag (1 bit),
/// the offset in the file (54 bits), the FS block number (52 bits) and the block count (21 bits).
/// </summary>
public class XFSExtentRecord
{
	public byte ExtentFlag { get; }

	public ulong FileOffsetInBlocks { get; }

	/// <summary>AG-encoded FS block number; ulong.MaxValue marks a hole.</summary>
	public ulong FileSystemBlockNumber { get; }

	public ulong FileSystemBlockCount { get; }

	public XFSExtentRecord(byte extentFlag, ulong fileOffsetInBlocks, ulong fileSystemBlockNumber, ulong fileSystemBlockCount)
	{
		ExtentFlag = extentFlag;
		FileOffsetInBlocks = fileOffsetInBlocks;
		FileSystemBlockNumber = fileSystemBlockNumber;
		FileSystemBlockCount = fileSystemBlockCount;
	}

	public XFSExtentRecord(Segment record)
	{
		ulong l0 = (ulong)CustomMarshaler.ReadInt64(record.Data, 0);
		ulong l1 = (ulong)CustomMarshaler.ReadInt64(record.Data, 8);

		ExtentFlag = (byte)(l0 >> 63);
		FileOffsetInBlocks = (l0 & (ulong.MaxValue >> 1)) >> 9;
		FileSystemBlockNumber = ((l0 & 0x1FF) << 43) | (l1 >> 21);
		FileSystemBlockCount = l1 & ((1ul << 21) - 1);
	}

	public ulong SizeInBytes(int blockSize) => FileSystemBlockCount * (ulong)blockSize;
}

/// <summary>One block of an extent with the data read from it.</summary>
public record XFSExtentRecordWithMappedData(XFSExtentRecord Record, Segment Data);
