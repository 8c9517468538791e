using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace NetFSTools
{
    /// <summary>
    /// An object for fast allocation of item storage
    /// </summary>
    /// <typeparam name="CLS">the class to be stored in large pooled blocks</typeparam>
    [Serializable]
    public class PooledStorage<CLS>: ISerializable
    {
        /// <summary>
        /// Items live in fixed-size arrays that are never resized, so adding never copies existing
        /// items. Index i is found at block i / size, offset i % size.
        /// </summary>
        uint __PoolBlockSize;

        List<CLS[]> __PoolItems;
        int __ItemsCount;

        CLS[] __ActiveBlock;
        int __ActiveBlockItemCount;

        /// <summary>
        /// Create an empty pooledstorage with a chosen poolBlockSize
        /// </summary>
        /// <param name="poolBlockSize"></param>
        public PooledStorage(uint poolBlockSize)
        {
            // Starts with one empty block, so __PoolItems is never empty and the active block is
            // always its last element.
            __PoolBlockSize = poolBlockSize;
            __ItemsCount = 0;
            __PoolItems = new List<CLS[]>();
            __ActiveBlock = new CLS[__PoolBlockSize];
            __PoolItems.Add(__ActiveBlock);
            __ActiveBlockItemCount = 0;
        }

        /// <summary>
        /// Function for adding an item to the pool, the pool is guaranteed to require __PoolBlockSize long array until leaking is removing items all-together.
        /// </summary>
        /// <param name="item">the object to add</param>
        public int AddItem(CLS item)
        {
            // create new pool
            if (__ActiveBlockItemCount >= __PoolBlockSize) {
                __ActiveBlock = new CLS[__PoolBlockSize];
                __PoolItems.Add(__ActiveBlock);
                __ActiveBlockItemCount = 0;
            }
            __ActiveBlock[__ActiveBlockItemCount++] = item;
            __ItemsCount++;
            return __ItemsCount - 1;
        }

        /// <summary>
        /// Indexer of the pooled storate
        /// </summary>
        /// <param name="index">the index to access</param>
        /// <returns>the item of the index</returns>
        public CLS this[int index]
        {
            get {
                // Indices at or above Count throw, even when the slot already exists in the active
                // block.
                if (index < __ItemsCount) {
                    int pool = (int)(index / __PoolBlockSize);
                    int poolIndex = (int)(index % __PoolBlockSize);
                    return __PoolItems[pool][poolIndex];
                } else {
                    throw new IndexOutOfRangeException();
                }
            }
            set {
                if (index < __ItemsCount) {
                    int pool = (int)(index / __PoolBlockSize);
                    int poolIndex = (int)(index % __PoolBlockSize);
                    __PoolItems[pool][poolIndex] = value;
                } else {
                    throw new IndexOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Retrieves the amount of items in the storage 
        /// </summary>
        public int Count
        {
            get => __ItemsCount;
        }

        public IEnumerable<CLS> EnumItems()
        {
            // Count is read again on every step, so items added during enumeration are included.
            for (int cIndice = 0; cIndice < Count; cIndice++)
                yield return this[cIndice];
        }

        public PooledStorage(SerializationInfo information, StreamingContext context)
        {
            // The keys must match those written by GetObjectData. The active block is restored as
            // the last list element, which relies on the list being non-empty.
            __PoolItems = (List<CLS[]>)information.GetValue("items", typeof(List<CLS[]>));
            __PoolBlockSize = information.GetUInt32("blksz");
            __ItemsCount = information.GetInt32("count");
            __ActiveBlockItemCount = information.GetInt32("actsz");
            __ActiveBlock = __PoolItems[__PoolItems.Count - 1];
        }

        /// <summary>
        /// Serialization Info
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Renaming any of these keys breaks reading data written under the old names.
            info.AddValue("blksz", __PoolBlockSize);
            info.AddValue("items", __PoolItems);
            info.AddValue("count", __ItemsCount);
            info.AddValue("actsz", __ActiveBlockItemCount);
        }
    }
}
