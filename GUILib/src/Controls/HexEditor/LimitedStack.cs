/*
 * Keeps the most recent items, newest first, up to a fixed limit; pushing onto a full stack drops
 * the oldest item.
 */
using System.Collections.Generic;

namespace GUILib.Controls.HexEditor
{
    public class LimitedStack<T>
    {
        private LinkedList<T> __Items;
        private int __Limit;

        public LimitedStack(int limit)
        {
            __Items = new LinkedList<T>();
            __Limit = limit;
        }

        public void Push(T item)
        {
            if (__Items.Count >= __Limit)
            {
                __Items.RemoveLast();
            }
            __Items.AddFirst(item);
        }

        public T Pop()
        {
            // An empty stack has a null First node, so check Count before calling Pop.
            T item = __Items.First.Value;
            __Items.RemoveFirst();
            return item;
        }

        public void Clear()
        {
            __Items.Clear();
        }

        public bool Contains(T item)
        {
            // Linear scan using the default equality comparer.
            return __Items.Contains(item);
        }

        public int Count
        {
            get
            {
                return __Items.Count;
            }
        }
    }
}
