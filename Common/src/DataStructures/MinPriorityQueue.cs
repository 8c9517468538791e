using System;

namespace Common.DataStructures
{    
    /// <summary>
    /// Priority queue that returns the value with the smallest key first.
    /// </summary>
    public class MinPriorityQueue<TKey, TValue> : PriorityQueue<TKey, TValue>
        where TKey : IComparable<TKey>
    {
        /// <summary>
        /// Creates a new instance of <see cref="MinPriorityQueue{TKey,TValue}"/>.
        /// </summary>
        public MinPriorityQueue() : base(HeapType.MinHeap)
        {

        }
    }
}
