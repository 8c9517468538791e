using System;
using System.Collections.Generic;

namespace Common.DataStructures
{
    /// <summary>
    /// The idea behind a min heap is that for every node, the value of that node is smaller 
    /// than or equal to the value of both its children. This will mean that the root of the 
    /// heap is the smallest value in the heap.
    /// </summary>
    /// <typeparam name="T">Type of object to store in the heap</typeparam>
    public class MinHeap<T> : BinaryHeap<T>
        where T : IComparable<T>
    {
        /// <summary>
        /// Creates a new instance of <see cref="MinHeap{T}"/>.
        /// </summary>
        public MinHeap() : base(HeapType.MinHeap)
        {

        }

        /// <summary>
        /// Creates a new instance of <see cref="MinHeap{T}"/>.
        /// </summary>
        public MinHeap(List<T> collection) : base(collection, HeapType.MinHeap)
        {
            
        }
    }
}
