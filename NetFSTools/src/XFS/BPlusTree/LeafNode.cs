/*
 * Holds the records of one leaf, parsed in order by the caller's ParseRecord delegate. It also
 * lets a scan step to the right sibling leaf to continue from left to right.
 */
using System.Collections.Generic;

using Common;

using NetFSTools.XFS.INode;

namespace NetFSTools.XFS.BPlusTree
{
    public class LeafNode<T> : XFSBPlusTreeNode<T>
    {
        public override XFSBPlusTreeNode<T> FirstChild => null;

        public ParseRecord<T> ParseRecord { get; }

        public List<T> Records { get; }

        public LeafNode(XFSBPlusTreeHeader.NodeHeader header, Segment buffer, XFSClusterSpace space, ParseRecord<T> parseRecord)
            : base(space, header)
        {
            ParseRecord = parseRecord;
            Records = new List<T>(header.RecordsNumber);

            // Records start right after the node header, which is longer on v5 filesystems.
            ulong offset = (ulong)header.Format.GetTotalHeaderSize(space.Superblock.IsFileSystemV5);
            for (int i = 0; i < header.RecordsNumber; i++)
            {
                // A record whose start would fall at or past the buffer end throws instead of
                // being parsed, which catches record counts too large for the block.
                if (offset >= (ulong)buffer.Size)
                {
                    throw new PartitionException("Invalid number of records");
                }

                Records.Add(parseRecord(buffer, ref offset));
            }
        }

        public LeafNode<T> ReadNext()
        {
            ulong? right = ((XFSBPlusTreeHeader.NodeHeader)Header).RightSiblingFileSystemBlockNumber;
            // A null right sibling ends the chain; a sibling that reads as an internal node also
            // yields null through the as cast.
            return right == null
                ? null
                : ReadNode(right.Value, Header.Format, __XFSSpace, ParseRecord) as LeafNode<T>;
        }
    }
}
