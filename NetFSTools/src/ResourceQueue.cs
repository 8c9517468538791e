/*
 * A bounded blocking queue: the enqueue semaphore starts with resourceCount free slots and the
 * dequeue semaphore with none, so Enqueue blocks while resourceCount items are queued and Dequeue
 * blocks until an item is present. With resourceCount 3, a fourth Enqueue waits for a Dequeue.
 */
using System.Collections.Generic;

using System.Threading;


namespace NetFSTools
{
    public class ResourceQueue<T>
    { 
        readonly Semaphore __DequeueSemaphore;
        readonly Semaphore __EnqueueSemaphore;
        readonly Queue<T> __RelatedQueue = new Queue<T>();

        public ResourceQueue(uint resourceCount)
        {            
            // resourceCount must be at least 1, since Semaphore rejects a maximum below 1.
            __EnqueueSemaphore = new Semaphore((int)resourceCount, (int)resourceCount);
            __DequeueSemaphore = new Semaphore(0, (int)resourceCount);
        }

        public int Count
        {
                        
          get
            {
                return __RelatedQueue.Count;
            }
        }
        
        public void Enqueue(T resource)
        {
            __EnqueueSemaphore.WaitOne();
            // The lock guards only the Queue itself; waiting happens on the semaphores outside it.
            lock(__RelatedQueue)
            {
                __RelatedQueue.Enqueue(resource);
            }
            
            __DequeueSemaphore.Release();
        }

        

        public T Dequeue()
        {            
            __DequeueSemaphore.WaitOne();
            T result;
            lock(__RelatedQueue)
            {
                result = __RelatedQueue.Dequeue();
            }
            
            __EnqueueSemaphore.Release();

            return result;
        }
    }
}
