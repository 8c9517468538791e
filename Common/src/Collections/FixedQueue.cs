/*
 * A queue that never holds more items than the limit given at construction, so only the most
 * recent items are kept.
 */
using System.Collections.Generic;

namespace Common.Collections
{
    public class FixedQueue<T> : Queue<T>
    {
        private readonly int __Limit = -1;

        public FixedQueue(int limit) : base(limit)
        {
            __Limit = limit;
        }

        public int Limit
        {
            get { return __Limit; }
        }

        /// <summary>
        /// When the queue is full, the oldest item is dropped before the new one is added. This
        /// method hides the base Enqueue, so a call made through a Queue&lt;T&gt; reference is not
        /// capped.
        /// </summary>
        public new void Enqueue(T item)
        {
            if(Count >= __Limit)
            {
                Dequeue();
            }
            base.Enqueue(item);
        }
    }
}
