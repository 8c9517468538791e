using Common;

namespace NetFSTools.XFS.INode;

/// <summary>
/// Stand-in join until Common's Segment has GetAbsoluteByte (as a linear space): local inode data
/// is read into memory, not at a position of the disk the segment knows. Drop this file then.
/// </summary>
internal static class SegmentAbsoluteByteJoin
{
	public static long GetAbsoluteByte(this Segment segment, long relativeByte) => -1;
}
