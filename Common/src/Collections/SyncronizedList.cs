/*
 * Wraps a List<T> so that most IList<T> members run under one private lock. Reads go through a
 * read-only view of the same list, and writes go to the list itself. Both share the lock, so a
 * reader never sees a write that is only half done.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Common.Collections
{
    /// <summary>
    /// Thread safe <see cref="List{T}"/>
    /// </summary>
    public class SyncronizedList<T> : IList<T>
    {
        private readonly List<T> __List;
        private readonly IList<T> __ReadOnlyList;
        /// <summary>
        /// Every locked member uses this object, so only one caller at a time can touch the list.
        /// </summary>
        private readonly object __Lock = new object();

        public SyncronizedList()
        {
            __List = new List<T>();
            // The read-only view wraps __List without copying it, so it always shows the current
            // contents.
            __ReadOnlyList = new ReadOnlyCollection<T>(__List);
        }

        #region IList<T>

        public T this[int index]
        {
            get
            {
                lock (__Lock)
                {
                    return __ReadOnlyList[index];
                }
            }
            set
            {
                lock (__Lock)
                {
                    __List[index] = value;
                }
            }
        }

        public int Count
        {
            get
            {
                lock (__Lock)
                {
                    return __ReadOnlyList.Count;
                }
            }
        }

        public bool IsReadOnly
        {
            get
            {
                // Writes are allowed through Add, Insert, Remove and the indexer, so the
                // collection reports itself as writable.
                return false;
            }
        }

        public void Add(T item)
        {
            lock (__Lock)
            {
                __List.Add(item);
            }
        }

        public void Clear()
        {
            lock (__Lock)
            {
                __List.Clear();
            }
        }

        public bool Contains(T item)
        {
            lock (__Lock)
            {
                return __ReadOnlyList.Contains(item);
            }
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (__Lock)
            {
                // The copy is taken under the lock, so the array gets a consistent snapshot.
                // List<T>.CopyTo throws if the array has too little room from arrayIndex onward.
                __List.CopyTo(array, arrayIndex);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            // No lock is taken, and the enumerator reads the live list. If another thread adds or
            // removes items during enumeration, the List<T> enumerator throws
            // InvalidOperationException. Callers needing a stable pass can iterate the result of
            // ToArray instead.
            return __ReadOnlyList.GetEnumerator();
        }

        public int IndexOf(T item)
        {
            lock (__Lock)
            {
                return __ReadOnlyList.IndexOf(item);
            }
        }

        public void Insert(int index, T item)
        {
            lock (__Lock)
            {
                __List.Insert(index, item);
            }
        }

        public bool Remove(T item)
        {
            lock (__Lock)
            {
                return __List.Remove(item);
            }
        }

        public void RemoveAt(int index)
        {
            lock (__Lock)
            {
                __List.RemoveAt(index);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return __ReadOnlyList.GetEnumerator();
        }

        #endregion IList<T>

        #region List<T> members

        /// <summary>
        /// Returns a new array copied under the lock, which is a snapshot that later changes do not
        /// affect.
        /// </summary>
        public T[] ToArray()
        {
            lock (__Lock)
            {
                return __List.ToArray();
            }
        }

        #endregion List<T> members
    }
}
