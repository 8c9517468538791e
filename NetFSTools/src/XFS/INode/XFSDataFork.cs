/*
 * Declares what every inode data fork provides: byte reads at fork-relative positions, the
 * clusters in use, and mapping relative offsets to absolute ones.
 */
using Common;
using NetFSTools.XFS.BPlusTree;

namespace NetFSTools.XFS.INode;

public abstract class XFSDataFork : ILinearSpace
{
	public abstract void ReadData(ulong startPos, uint byteCount, Segment destination);

	public abstract ExtentList GetUsedClusters(FSFileAbortToken abortHelper);

	public abstract long GetAbsoluteByte(long relativeByte);

	public virtual ulong Size { get; set; }
}
