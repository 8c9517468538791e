/*
 * Non-leaf tree node that keeps only its first child, which it reads eagerly at construction by
 * following the first pointer at the header's pointer offset. As a result, reading an internal
 * node reads the whole leftmost path down to a leaf.
 */
using Common;

using NetFSTools.XFS.INode;

namespace NetFSTools.XFS.BPlusTree
{
    public class InternalNode<T> : XFSBPlusTreeNode<T>
    {
        public override XFSBPlusTreeNode<T> FirstChild { get; }

        public InternalNode(XFSBPlusTreeHeader header, Segment buffer, XFSClusterSpace space, ParseRecord<T> parseRecord) 
            : base(space, header)
        {
            FirstChild = ParseFirstChild(buffer, parseRecord);
        }

        private XFSBPlusTreeNode<T> ParseFirstChild(Segment buffer, ParseRecord<T> parseRecord)
        {
            int offset = Header.PointerOffset;

            ulong? block = Header.Format.DescriptorToFsBlock(buffer, ref offset);
            // A null first pointer leaves no way down to a leaf, so parsing stops with
            // PartitionException.
            if (!block.HasValue)
            {
                throw new PartitionException("Descriptor failed");
            }

            return ReadNode(block.Value, Header.Format, __XFSSpace, parseRecord);
        }
    }
}
