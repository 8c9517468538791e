using System;
using System.Collections.Generic;

namespace Common.DataStructures
{
    /// <summary>
    /// The idea behind a max heap is that for every node, the value of that node is greater than 
    /// or equal to the value of both its children. This will mean that the root of the heap is 
    /// the largest value in the heap
    /// </summary>
    /// <typeparam name="T">Type of object to store in the heap</typeparam>
    public class MaxHeap<T> : BinaryHeap<T>
        where T : IComparable<T>
    {
        /// <summary>
        /// Creates a new instance of <see cref="MaxHeap{T}"/>.
        /// </summary>
        public MaxHeap() : base(HeapType.MaxHeap)
        {

        }
        

        /// <summary>
        /// Creates a new instance of <see cref="MaxHeap{T}"/>.
        /// </summary>
        public MaxHeap(List<T> collection) : base(collection, HeapType.MaxHeap)
        {

        }
    }
}
