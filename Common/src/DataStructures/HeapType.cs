namespace Common.DataStructures
{
    /// <summary>
    /// Type of the heap.
    /// </summary>
    public enum HeapType
    {
        /// <summary>
        /// The values convert directly to int, so keep them stable.
        /// </summary>
        MinHeap = 0,
        MaxHeap = 1
    }
}
