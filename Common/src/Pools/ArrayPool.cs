/*
 * Keeps reusable arrays grouped by their exact length: Allocate pops a previously freed array of
 * the asked length or creates a new one, and Free pushes an array back under its own length. Both
 * calls share the size-to-stack map under one lock, and ByteArrayPool adds a lazily created shared
 * instance for byte arrays.
 */
using System;
using System.Collections.Generic;

namespace Common.Pools
{
    public class ArrayPool<T>
    {
        private readonly Dictionary<int, Stack<T[]>> __SizeToArrayMap;
        private readonly object __Sync = new object();

        public ArrayPool()
        {
            __SizeToArrayMap = new Dictionary<int, Stack<T[]>>();
        }

        /// <summary>
        /// Callers must already hold __Sync; an unseen size gets an empty stack added, so even a
        /// first Allocate of a size leaves an entry in the map.
        /// </summary>
        private Stack<T[]> GetStack(int askedSize)
        {
            if (__SizeToArrayMap.TryGetValue(askedSize, out Stack<T[]> stack))
                return stack;

            stack = new Stack<T[]>();
            __SizeToArrayMap[askedSize] = stack;
            return stack;
        }

        public T[] Allocate(int askedSize)
        {
            lock (__Sync)
            {
                Stack<T[]> stack = GetStack(askedSize);
                // An array freed with length 16 is only handed out for a request of 16, and it
                // comes back with whatever contents it had when freed.
                return stack.Count == 0 
                    ? new T[askedSize] 
                    : stack.Pop();
            }
        }

        public void Free(T[] array)
        {
            if (array == null)
                throw new ArgumentNullException(nameof(array));

            lock (__Sync)
            {
                GetStack(array.Length).Push(array);
            }
        }
    }

    public class ByteArrayPool : ArrayPool<byte>
    {
        private static ByteArrayPool __Instance;

        public static ByteArrayPool Instance
        {
            get
            {
                if (__Instance == null)
                    __Instance = new ByteArrayPool();
                return __Instance;
            }
        }
    }
}
