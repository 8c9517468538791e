/*
 * Base of tree nodes, with ReadNode as the factory. ReadNode reads one filesystem block into a
 * pooled buffer and parses and validates the header. It then builds an InternalNode when the level
 * is above zero, or a LeafNode at level zero.
 */
using Common;

using NetFSTools.XFS.INode;

namespace NetFSTools.XFS.BPlusTree
{
    public abstract class XFSBPlusTreeNode<T>
    {
        public abstract XFSBPlusTreeNode<T> FirstChild { get; }

        protected XFSClusterSpace __XFSSpace { get; }
        protected XFSBPlusTreeHeader Header { get; }

        protected XFSBPlusTreeNode(XFSClusterSpace space, XFSBPlusTreeHeader header)
        {
            __XFSSpace = space;
            Header = header;
        }

        public static XFSBPlusTreeNode<T> ReadNode(ulong fsBlock, XFSBPlusTreeFormat format, XFSClusterSpace space,
            ParseRecord<T> parseRecord)
        {
            // The node is built entirely inside this callback, so records and the first child are
            // parsed from the pooled buffer before the callback returns.
            return space.BlockSizeBufferPool.AllocateAndFree<XFSBPlusTreeNode<T>>(nextNodeBuffer =>
            {
                space.ReadFSBlock(fsBlock, nextNodeBuffer);

                XFSBPlusTreeHeader.NodeHeader nextNodeHeader =
                    XFSBPlusTreeHeader.NodeHeader.Create(nextNodeBuffer, format, space);

                if (nextNodeHeader.Level > 0)
                {
                    return new InternalNode<T>(nextNodeHeader, nextNodeBuffer, space, parseRecord);
                }

                return new LeafNode<T>(nextNodeHeader, nextNodeBuffer, space, parseRecord);
            });
        }
    }
}
