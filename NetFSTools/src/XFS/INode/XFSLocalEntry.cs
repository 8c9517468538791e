/*
 * Serves a data fork whose bytes sit inside the held buffer segment. Reads copy straight from that
 * segment, and Size is the segment's length. The whole fork is reported as one mapping at the raw
 * block number given to the constructor.
 */
using Common;

namespace NetFSTools.XFS.INode;

public class XFSLocalEntry : XFSDataFork
{
	private readonly Segment __Segment;
	private readonly ulong __RawFSBlockNumber;

	public XFSLocalEntry(Segment buffer, ulong rawFSBlockNumber)
	{
		this.__Segment = buffer;
		this.__RawFSBlockNumber = rawFSBlockNumber;
	}

	public override void ReadData(ulong startPos, uint byteCount, Segment destination)
	{
		// startPos is cast to uint and used as the source offset in the held segment; copying
		// always starts at offset 0 of destination.
		destination.FillFrom(__Segment, (uint)startPos, 0, byteCount);
	}

	public override ulong Size { get => __Segment.Size; }
	public override ExtentList GetUsedClusters(FSFileAbortToken abortHelper)
	{
		ExtentList mapping = new ExtentList();
		mapping.AddMapping(0, this.__RawFSBlockNumber, 1);
		return mapping;
	}

	public override long GetAbsoluteByte(long relativeByte)
	{
		// Absolute positions come from the held segment, since the fork's bytes live there.
		return __Segment.GetAbsoluteByte(relativeByte);
	}
}
