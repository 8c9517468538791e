/*
 * Keeps a thread-safe pool of objects made by a caller-supplied factory, tracking each object in
 * either a free list or an allocated list. Allocate reuses the oldest free object or creates a new
 * one. Free moves an object back only if it is currently allocated, and Remove drops it from the
 * pool entirely. Members that change or walk the lists hold one shared lock. The query and
 * iteration helpers visit free objects before allocated ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Pools {
    public sealed class ObjectPoolExtended<T> {
        public ObjectPoolExtended(Func<T> creationFunc) {
            __CreationFunc = creationFunc ??
                        throw new ArgumentNullException(nameof(creationFunc));
        }

        /// <summary>
        /// Counts every object the pool tracks, whether allocated or free. Remove lowers this
        /// number, and Clear resets it to zero.
        /// </summary>
        public int Count {
            get {
                return __Allocated.Count + __Free.Count;
            }
        }

        public T Allocate() {
            lock(__Sync) {
                T result;
                // Takes the object at index 0, so freed objects are reused in the order they were
                // returned.
                if(__Free.Count > 0) {
                    result = __Free[0];
                    __Free.RemoveAt(0);
                } else {
                    // The factory runs inside the lock, so other Allocate calls wait until it
                    // finishes.
                    result = __CreationFunc();
                }
                __Allocated.Add(result);
                return result;
            }
        }

        public void Free(T element) {
            if(null == element) {
                throw new ArgumentNullException(nameof(element));
            }
            lock(__Sync) {
                // List.Remove compares with T's equality. Freeing an object that is not allocated,
                // or freeing it a second time, changes nothing.
                if(__Allocated.Remove(element)) {
                    __Free.Add(element);
                }
            }
        }

        public void Remove(T element) {
            if(null == element) {
                throw new ArgumentNullException(nameof(element));
            }
            lock(__Sync) {
                // Removing from both lists makes the pool forget the object whichever state it is
                // in. An element the pool does not hold is ignored.
                __Free.Remove(element);
                __Allocated.Remove(element);
            }
        }

        public bool All(Func<T, bool> predicate) {
            if(null == predicate) {
                throw new ArgumentNullException(nameof(predicate));
            }
            lock(__Sync) {
                return __Free.Concat(__Allocated).All(predicate);
            }
        }

        public bool Any(Func<T, bool> predicate) {
            if(null == predicate) {
                throw new ArgumentNullException(nameof(predicate));
            }
            lock(__Sync) {
                return __Free.Concat(__Allocated).Any(predicate);
            }
        }

        /// <summary>
        /// The action runs while the lock is held, so it must not wait on another thread that uses
        /// this pool.
        /// </summary>
        public void ForEach(Action<T> action) {
            if(null == action) {
                throw new ArgumentNullException(nameof(action));
            }
            lock(__Sync) {
                foreach(var i in __Free.Concat(__Allocated)) {
                    action(i);
                }
            }
        }

        public void ForEachAllocated(Action<T> action) {
            if(null == action) {
                throw new ArgumentNullException(nameof(action));
            }
            lock(__Sync) {
                foreach(var i in __Allocated) {
                    action(i);
                }
            }
        }

        public void Clear(Action<T> cleanFunction = null) {
            lock(__Sync) {
                if(null != cleanFunction) {
                    // ForEach takes the same lock again. A C# lock can be re-entered by the thread
                    // that holds it, so this nested call does not deadlock.
                    ForEach(cleanFunction);
                }
                __Allocated.Clear();
                __Free.Clear();
            }
        }

        public R AllocateAndFree<R>(Func<T, R> func) {
            var elem = Allocate();
            try {
                return func(elem);
            } finally {
                // Runs in finally, so the element returns to the free list even when func throws.
                Free(elem);
            }
        }

        private readonly Func<T> __CreationFunc;
        /// <summary>
        /// Objects returned through Free that are waiting to be reused by Allocate.
        /// </summary>
        private readonly List<T> __Free = new();
        /// <summary>
        /// Objects handed out by Allocate that have not yet been freed or removed.
        /// </summary>
        private readonly List<T> __Allocated = new();
        private readonly object __Sync = new();
    }
}
