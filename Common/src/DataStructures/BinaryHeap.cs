using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace Common.DataStructures
{
    /// <summary>
    /// BinaryHeap.
    /// </summary>
    /// <typeparam name="T">Type of objects to store in the heap.</typeparam>
    /// <remarks>http://en.wikipedia.org/wiki/Binary_heap</remarks>
    public class BinaryHeap<T> : ICollection<T>
        where T : IComparable<T>
    {
        #region Constants

        /// <summary>
        /// Reserved space for items.
        /// </summary>
        protected const int DEFAULT_CAPACITY = 8;

        #endregion

        /// <summary>
        /// Creates a new instance of <see cref="BinaryHeap{T}"/>.
        /// </summary>
        /// <param name="type">Type of the heap.</param>
        public BinaryHeap(HeapType type = HeapType.MinHeap)
        {
            __Type = type;
        }

        /// <summary>
        /// Creates a new instance of <see cref="BinaryHeap{T}"/>.
        /// </summary>
        public BinaryHeap(List<T> collection, HeapType type = HeapType.MinHeap) : this(type)
        {
            // The list is adopted, not copied, so heapifying here reorders the caller's list in
            // place; HeapSort depends on this.
            __Heap  = collection;
            __Count = __Heap.Count;
            Heapify();
        }

        #region Operations

        // Returns: <0 if a belongs closer to the top than b; 0 if a == b; >0 otherwise.
        protected int Compare(T a, T b)
        {
            // A max heap reverses the comparison, so every sift routine is written once in
            // min-heap terms.
            if (__Type == HeapType.MinHeap)
                return a.CompareTo(b);
            return -1 * a.CompareTo(b);
        }

        /// <summary>
        /// Swaps two items.
        /// </summary>
        protected void Swap(
            int a,
            int b)
        {
            T t = __Heap[a];
            __Heap[a] = __Heap[b];
            __Heap[b] = t;
        }

        /// <summary>
        /// Index of the left child.
        /// </summary>
        protected int Left(int i)
        {
            return 2 * i + 1;
        }

        /// <summary>
        /// Index of the right child.
        /// </summary>
        protected int Right(int i)
        {
            return 2 * i + 2;
        }

        /// <summary>
        /// Index of the parent.
        /// </summary>
        protected int Parent(int i)
        {
            // Integer division maps both children to one parent, e.g. indices 5 and 6 both give 2.
            // Index 0 gives 0, so the root is its own parent.
            return (i - 1) / 2;
        }

        /// <summary>
        /// Restore heap after inserting new item.
        /// </summary>
        protected void SiftUp(int i)
        {
            if (i > __Count)
                return;

            // Stops at the root or once the parent is not worse, so equal items never swap and
            // stay in place.
            while (i > 0)
            {
                int parent = Parent(i);
                if (Compare(__Heap[parent], __Heap[i]) <= 0)
                    break;

                Swap(i, parent);
                i = parent;
            }
        }

        /// <summary>
        /// Restore heap after deleting existing item.
        /// </summary>
        protected void SiftDown(int i)
        {            
            if (i > __Count)
                return;

            while (true)
            {
                // This holds the child that belongs nearest the top under Compare, which is the
                // smaller one in a min heap.
                int topIndex = i;
                int leftChildIndex = Left(i);
                int rightChildIndex = Right(i);

                // Only indices below __Count count as heap members. HeapSort shrinks __Count while
                // leaving the sorted tail in the list, and the tail must not be touched.
                if (leftChildIndex < __Count && Compare(__Heap[topIndex], __Heap[leftChildIndex]) > 0)
                    topIndex = leftChildIndex;

                if (rightChildIndex < __Count && Compare(__Heap[topIndex], __Heap[rightChildIndex]) > 0)
                    topIndex = rightChildIndex;

                if (topIndex == i)
                    break;

                Swap(i, topIndex);
                i = topIndex;
            }
        }

        /// <summary>
        /// Heapify entire heap.
        /// </summary>
        protected void Heapify()
        {
            // Starts at the last possible parent and works back to the root, so both subtrees are
            // already heaps when a node sifts down. With a count of 7 it visits 3, 2, 1, 0.
            for (int i = (__Count / 2); i >= 0; i--)
                SiftDown(i);
        }

        /// <summary>
        /// Insert new element in the heap.
        /// </summary>
        public void Insert(T element)
        {
            Contract.Requires<ArgumentNullException>(element != null, "element");

            __Heap.Add(element);
            // The new item sits at the old count; the post-increment passes that index, then grows
            // the count.
            SiftUp(__Count++);
        }

        /// <summary>
        /// Editing an item value may break heap and it must be Heapify'ed. However, if I know that I'm increasing (or
        /// deccreasing) value of some item, SiftUp (or SiftDown) is invoked to restore heap property.
        /// </summary>
        public void Modify(T element, T newElement)
        {
            Contract.Requires<ArgumentNullException>(element != null, "element");
            Contract.Requires<ArgumentNullException>(newElement != null, "newElement");

            // Items are found with Equals, so only the first match is replaced. Compare is taken
            // before the write because it needs the old value.
            int   indexOldElement = __Heap.IndexOf(element);
            int   compareResult   = Compare(newElement, element);
            __Heap[indexOldElement] = newElement;

            // A newer item that sorts later than the old one can only move toward the leaves, and
            // one that sorts earlier can only move toward the root. Equal items need no move.
            if (compareResult > 0)
                SiftDown(indexOldElement);
            else if (compareResult < 0)
                SiftUp(indexOldElement);
        }

        /// <summary>
        /// Removes the top item from the heap. Rises an exception when the heap is empty.
        /// </summary>
        public T ExtractTop()
        {
            // On an empty heap the list indexer throws ArgumentOutOfRangeException, not the
            // InvalidOperationException thrown by Top.
            T topItem = __Heap[0];
            // The last item fills the root and the tail slot is dropped. With a single item it
            // overwrites itself, then the list becomes empty.
            __Heap[0] = __Heap[--__Count];
            __Heap.RemoveAt(__Count);
            SiftDown(0);

            return topItem;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns the top object of the tree. Throws an exception when the heap is empty.
        /// </summary>
        public T Top { get { return (IsEmpty ? throw new InvalidOperationException("Heap is empty!") : __Heap[0]); } }

        /// <summary>
        /// Returns type of the heap.
        /// </summary>
        public HeapType Type { get { return __Type; } }

        /// <summary>
        /// Returns true when the heap is empty.
        /// </summary>
        public bool IsEmpty { get { return (__Count == 0); } }

        #endregion

        #region ICollection

        /// <summary>
        /// Adds an item to the <see cref="T:System.Collections.Generic.ICollection`1"/>.
        /// </summary>
        public void Add(T item)
        {
            var oldCount = Count;

            Insert(item);

            Contract.Ensures(Count >= oldCount);
        }

        /// <summary>
        /// Removes all items from the <see cref="T:System.Collections.Generic.ICollection`1"/>.
        /// </summary>
        public void Clear()
        {
            __Heap.Clear();
            __Count = 0;

            Contract.Ensures(Count == 0);
        }

        /// <summary>
        /// Determines whether the <see cref="T:System.Collections.Generic.ICollection`1"/> contains a specific value.
        /// </summary>
        public bool Contains(T item)
        {
            bool contains = __Heap.Contains(item);

            Contract.Ensures(!Contract.Result<bool>() || Count > 0);

            return contains;
        }

        /// <summary>
        /// Copies the elements of the <see cref="T:System.Collections.Generic.ICollection`1"/> to an <see cref="T:System.Array"/>, starting at a particular <see cref="T:System.Array"/> index.
        /// </summary>
        public void CopyTo(T[] array, int arrayIndex)
        {
            Contract.Requires(array != null);
            Contract.Requires(arrayIndex >= 0);
            Contract.Requires(arrayIndex <= array.Length - Count);

            __Heap.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Gets the number of elements contained in the <see cref="T:System.Collections.Generic.ICollection`1"/>.
        /// </summary>
        public int Count      {
            get
            {
                int count = __Count;

                Contract.Ensures(count >= 0);

                return count;
            }
            private set { __Count = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="T:System.Collections.Generic.ICollection`1"/> is read-only.
        /// </summary>
        public bool IsReadOnly
        {
            get { return ((ICollection<T>)__Heap).IsReadOnly; }
        }

        /// <summary>
        /// Removes the first occurrence of a specific object from the <see cref="T:System.Collections.Generic.ICollection`1"/>.
        /// </summary>
        public bool Remove(T item)
        {
            int oldCount = Count;
            int correctCount = Count - 1;

            bool removed;

            // An empty heap falls through to the list search. An item that is the top under
            // Equals takes the cheaper extract path.
            if (!IsEmpty && EqualityComparer<T>.Default.Equals(item, __Heap[0]))
            {
                ExtractTop();
                removed = true;
            }
            else
            {
                removed = __Heap.Remove(item);
                if (removed)
                {
                    __Count--;
                    // Removing from the middle shifts every later index, so the whole heap is
                    // rebuilt, not sifted locally.
                    Heapify();
                }
            }

            Contract.Ensures(Count <= oldCount);
            Contract.Ensures(!Contract.Result<bool>() || Count >= Contract.OldValue(Count - 1));

            return removed;
        }

        #endregion

        #region IEnumerable

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            IEnumerator<T> enumerator = __Heap.GetEnumerator();
            Contract.Ensures(enumerator != null);

            return enumerator;
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            System.Collections.IEnumerator enumerator = __Heap.GetEnumerator();
            Contract.Ensures(enumerator != null);

            return enumerator;
        }

        #endregion

        #region Heap sort

        /// <summary>
        /// Sorts the list in place using a binary heap.
        /// </summary>
        /// <typeparam name="K">Type of the list items.</typeparam>
        /// <param name="list">List to sort.</param>
        /// <param name="ascending">True to sort in ascending order.</param>
        public static void HeapSort<K>(List<K> list, bool ascending = true)
            where K : IComparable<K>
        {
            // Ascending order uses a max heap: each pass moves the largest remaining item to the
            // end of the list.
            BinaryHeap<K> heap = new BinaryHeap<K>(list, ascending ? HeapType.MaxHeap : HeapType.MinHeap);

            for (int i = (heap.Count - 1); i > 0; i--)
            {
                heap.Swap(0, i);
                // Shrinking the count takes the sorted tail out of the heap while leaving it in
                // the list. Rebuilding the whole heap each pass costs more than a single sift from
                // the root.
                heap.Count--;
                heap.Heapify();
            }
        }

        #endregion
        
        #region Private fields

        /// <summary>
        /// Tree of elements.
        /// </summary>
        protected List<T> __Heap = new List<T>(DEFAULT_CAPACITY);

        // Type of the heap.
        protected HeapType __Type;

        // Number of items in the list.
        protected int __Count;

        #endregion
    }
}
