/*
 * Keeps freed objects on a stack and returns them from Allocate, constructing a new T only when
 * the stack is empty; both calls share one lock.
 */
using System.Collections.Generic;

namespace Common
{
	public sealed class ObjectPool<T> where T : new()
	{
		public T Allocate()
		{
			lock (__Sync)
			{
				if (__Objects.Count == 0)
				{
					return new T();
				}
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

		private readonly Stack<T> __Objects = new Stack<T>();

		private readonly object __Sync = new object();
	}
}
