/*
 * Exposes an inline extent list as records read from consecutive 16-byte slices of the buffer. The
 * file size and cluster space are handed to the base extent class.
 */
using Common;
using System.Collections.Generic;

namespace NetFSTools.XFS.INode;

public class XFSExtentList : XFSExtent
{
	#region Constant
	private const ulong RECORD_SIZE_IN_BYTES = 16;
	#endregion

	#region Property
	public override IEnumerable<XFSExtentRecord> Records { get; }
	#endregion

	public XFSExtentList(Segment buffer, int extentCount, XFSClusterSpace xfsSpace, ulong fileSize) : base(xfsSpace, fileSize)
	{
		this.Records = ReadRecords(buffer, extentCount);
	}

	/// <summary>
	/// As an iterator, this slices nothing until Records is enumerated, and it repeats the work on
	/// each enumeration. An extentCount of 0 yields nothing, and record 2 starts at offset 32.
	/// </summary>
	private static IEnumerable<XFSExtentRecord> ReadRecords(Segment buffer, int extentCount)
	{
		ulong offset = 0;
		for (int i = 0; i < extentCount; i++)
		{
			Segment recordSegment = buffer.Slice(offset, RECORD_SIZE_IN_BYTES);
			yield return new XFSExtentRecord(recordSegment);

			offset += RECORD_SIZE_IN_BYTES;
		}
	}
}
