/*
 * Builds the extent records of a data fork stored as a B+ tree. The constructor reads the root
 * header from the inode buffer and wraps it in a root internal node that parses 16-byte records.
 * It then keeps the tree's record enumeration as Records. The inode header's size goes to the base
 * class as the fork size.
 */
using Common;
using NetFSTools.XFS.BPlusTree;
using System.Collections.Generic;

namespace NetFSTools.XFS.INode;

public class BPlusTreeExtent : XFSExtent
{
	#region Constant
	private const ulong RECORD_SIZE_IN_BYTES = 16;
	#endregion

	#region Properties
	public override IEnumerable<XFSExtentRecord> Records { get; }
	#endregion

	public BPlusTreeExtent(Segment buffer, XFSInode inode, XFSClusterSpace xfsSpace) : base(xfsSpace, (ulong)inode.Header.Size)
	{
		this.Records = CreateExtentBPlusTree(buffer, inode, this.__XFSSpace).EnumRecords();
	}

	private static XFSBPlusTree<XFSExtentRecord> CreateExtentBPlusTree(Segment buffer, XFSInode inode, XFSClusterSpace space)
	{
		XFSBPlusTreeHeader.RootNodeHeader rootNodeHeader = XFSBPlusTreeHeader.RootNodeHeader.Create(buffer, inode);
		InternalNode<XFSExtentRecord> rootNode = new InternalNode<XFSExtentRecord>(rootNodeHeader, buffer, space, ParseExtentRecord);
		return new XFSBPlusTree<XFSExtentRecord>(rootNode);
	}

	private static XFSExtentRecord ParseExtentRecord(Segment segment, ref ulong offset)
	{
		Segment recordSegment = segment.Slice(offset, RECORD_SIZE_IN_BYTES);
		XFSExtentRecord record = new XFSExtentRecord(recordSegment);
		// Advances the caller's offset so that consecutive records can be parsed from the same
		// segment.
		offset += RECORD_SIZE_IN_BYTES;

		return record;
	}
}
