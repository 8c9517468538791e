/*
 * Recycles instances of T through one locked stack: Allocate pops the most recently freed object
 * or constructs a new one, and Free pushes any element back without resetting its state.
 */
using System.Collections.Generic;

namespace Common.Pools
{
    public sealed class ObjectPool<T>
        where T : new()
    {
        private readonly Stack<T> __Objects = new Stack<T>();
        private readonly object __Sync = new object();

        public T Allocate()
        {
            lock (__Sync)
            {
                if (__Objects.Count == 0)
                    return new T();
                return __Objects.Pop();
            }
        }

        public void Free(T element)
        {
            lock (__Sync)
            {
                __Objects.Push(element);
            }
        }
    }
}
