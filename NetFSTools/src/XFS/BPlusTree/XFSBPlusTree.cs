/*
 * Wraps a root node and enumerates all leaf records lazily. It descends through FirstChild to the
 * leftmost leaf, then follows right-sibling links until none remain.
 */
using System.Collections.Generic;

using NetFSTools.XFS.INode;

namespace NetFSTools.XFS.BPlusTree
{
    public class XFSBPlusTree<T>
    {
        public XFSBPlusTreeNode<T> Root { get; }

        public XFSBPlusTree(XFSBPlusTreeNode<T> root)
        {
            Root = root;
        }

        public static XFSBPlusTree<T> Create(ulong fsBlock, XFSBPlusTreeFormat format, XFSClusterSpace space,
            ParseRecord<T> parseRecord)
        {
            return new XFSBPlusTree<T>(XFSBPlusTreeNode<T>.ReadNode(fsBlock, format, space, parseRecord));
        }

        public IEnumerable<T> EnumRecords()
        {
            XFSBPlusTreeNode<T> current = Root;
            while (current.FirstChild != null)
            {
                current = current.FirstChild;
            }

            // If the descent ends on a node that is not a LeafNode, curLeaf is null and nothing is
            // yielded.
            LeafNode<T> curLeaf = current as LeafNode<T>;
            while (curLeaf != null)
            {
                foreach (T record in curLeaf.Records)
                {
                    yield return record;
                }

                // Each step reads one more block, so later leaves are fetched only as the caller
                // keeps iterating.
                curLeaf = curLeaf.ReadNext();
            }
        }
    }
}
