using System;
using System.Diagnostics.Contracts;

namespace Common.DataStructures
{
    /// <summary>
    /// Priority queue is seemingly much more generic data structure than heap. Heap is a valid implementation of priority queue.
    /// Some properities of heap are carrried to the queue, but one may be flexible in choosing min-heap or max-heap.
    /// </summary>
    /// <typeparam name="TKey">Type of the priority key.</typeparam>
    /// <typeparam name="TValue">Type of the stored value.</typeparam>
    public class PriorityQueue<TKey, TValue>
        where TKey : IComparable<TKey>
    {
        /// <summary>
        /// Value is stored in the queue. Queue is a set of <see cref="PriorityQueueNode{TK,TV}"/> objects.
        /// </summary>
        private class PriorityQueueNode<TK,TV> : IComparable<PriorityQueueNode<TK,TV>>
            where TK : IComparable<TK>
        {
            /// <summary>
            /// Nodes are ordered and matched by key alone; the value never takes part.
            /// </summary>
            public int CompareTo(PriorityQueueNode<TK, TV> other)
            {
                return __Key.CompareTo(other.__Key);
            }

            /// <summary>
            /// Two nodes with equal keys count as equal. This lets Delete and Modify find a stored
            /// node by passing a node that carries only the key.
            /// </summary>
            public override bool Equals(object obj)
            {
                PriorityQueueNode<TK, TV> other = obj as PriorityQueueNode<TK, TV>;
                return other != null && CompareTo(other) == 0;
            }

            public override int GetHashCode()
            {
                return __Key == null ? 0 : __Key.GetHashCode();
            }

            public TK Key   { get { return __Key; } set { __Key = value; } }

            public TV Value { get { return __Value; } set { __Value = value; } }

            // Fields.
            private TK __Key;
            private TV __Value;
        }

        /// <summary>
        /// Creates a new instance of <see cref="PriorityQueue{TKey,TValue}"/>.
        /// </summary>
        public PriorityQueue(HeapType type = HeapType.MinHeap)
        {
            __Heap = new BinaryHeap<PriorityQueueNode<TKey, TValue>>(type);
        }

        #region Operations

        public void Insert(TKey key, TValue value)
        {
            Contract.Requires<ArgumentNullException>(key != null, "key");
            Contract.Requires<ArgumentNullException>(value != null, "value");

            PriorityQueueNode<TKey, TValue> node = new PriorityQueueNode<TKey, TValue>()
            {
                Key = key,
                Value = value
            };

            __Heap.Insert(node);
        }

        public TValue Top()
        {
            return __Heap.Top.Value;
        }

        public TValue ExtractTop()
        {
            return __Heap.ExtractTop().Value;
        }

        public void TopPair(out TKey key, out TValue value)
        {
            PriorityQueueNode<TKey, TValue> node = __Heap.Top;

            key   = node.Key;
            value = node.Value;
        }

        public void ExtractTopPair(out TKey key, out TValue value)
        {
            PriorityQueueNode<TKey, TValue> node = __Heap.ExtractTop();

            key = node.Key;
            value = node.Value;
        }

        /// <summary>
        /// With duplicate keys, an unspecified one of the matching entries is removed. A key that
        /// is absent leaves the queue unchanged.
        /// </summary>
        public void Delete(TKey key)
        {
            Contract.Requires<ArgumentNullException>(key != null, "key");

            PriorityQueueNode<TKey, TValue> node = new PriorityQueueNode<TKey, TValue>()
            {
                Key = key
            };
            __Heap.Remove(node);
        }
        #endregion

        #region Misc.

        public void Modify(TKey key, TKey newKey)
        {
            Contract.Requires<ArgumentNullException>(key != null, "key");
            Contract.Requires<ArgumentNullException>(newKey != null, "newKey");

            PriorityQueueNode<TKey, TValue> node = new PriorityQueueNode<TKey, TValue>()
            {
                Key   = key
            };

            // The replacement node carries the new key and the stored value.
            __Heap.Modify(
                node,
                new PriorityQueueNode<TKey, TValue>()
                {
                    Key   = newKey,
                    Value = __Heap.First(node.Equals).Value
                });
        }

        #endregion

        #region Private fields

        private BinaryHeap<PriorityQueueNode<TKey, TValue>> __Heap;

        #endregion
    }
}
