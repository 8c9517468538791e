using System;

namespace Common.DataStructures
{
    /// <summary>
    /// Priority queue that returns the value with the greatest key first.
    /// </summary>
    public class MaxPriorityQueue<TKey, TValue> : PriorityQueue<TKey, TValue>
        where TKey : IComparable<TKey>
    {
        /// <summary>
        /// Creates a new instance of <see cref="MaxPriorityQueue{TKey,TValue}"/>.
        /// </summary>
        public MaxPriorityQueue() : base(HeapType.MaxHeap)
        {

        }
    }
}
