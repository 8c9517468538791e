/*
 * Recycles byte arrays by exact length. Allocate pops a stored array of that size or creates one,
 * and Free pushes an array onto the stack for its length. Both work on one shared size-to-stack
 * map under the same lock.
 */
using Common;

namespace Common
{
	public class ByteArrayPool
	{
		public ByteArrayPool()
		{
			__SizeToArrayMap = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.Stack<byte[]>>();
		}

		public static ByteArrayPool Instance
		{
			get
			{
				if (__Instance == null)
				{
					__Instance = new ByteArrayPool();
				}
				return __Instance;
			}
		}

		/// <summary>
		/// Creates and registers an empty stack the first time a size is seen; callers hold the
		/// lock while calling it.
		/// </summary>
		private System.Collections.Generic.Stack<byte[]> GetStack(int askedSize)
		{
			System.Collections.Generic.Stack<byte[]> result;
			__SizeToArrayMap.TryGetValue(askedSize, out result);
			if (result == null)
			{
				result = new System.Collections.Generic.Stack<byte[]>();
				__SizeToArrayMap[askedSize] = result;
			}
			return result;
		}

		public byte[] Allocate(int askedSize)
		{
			lock (__Sync)
			{
				System.Collections.Generic.Stack<byte[]> stack = GetStack(askedSize);
				if (stack.Count == 0)
				{
					// Only new arrays start zeroed; a popped array keeps whatever contents it had
					// when freed.
					return new byte[askedSize];
				}
				return stack.Pop();
			}
		}

		public void Free(byte[] array)
		{
			if (array == null)
			{
				throw new System.ArgumentNullException("array");
			}
			lock (__Sync)
			{
				GetStack(array.Length).Push(array);
			}
		}

		private readonly object __Sync = new object();

		private readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.Stack<byte[]>> __SizeToArrayMap;

		private static ByteArrayPool __Instance;
	}
}
