/*
 * Combines hash codes by multiply-and-add, where the ordered forms depend on element order and the
 * last one does not.
 */
using System.Collections.Generic;

namespace Common
{
	public static class HashHelper
	{
		public static int GetHashCode<T1, T2>(T1 arg1, T2 arg2)
			where T1 : struct
			where T2 : struct
		{
			unchecked
			{
				int hash = 0;

				hash = arg1.GetHashCode();
				// Example: ints 1 and 2 give 31 * 1 + 2 = 33.
				hash = 31 * hash + arg2.GetHashCode();

				return hash;
			}
		}

		public static int GetHashCode<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3)
			where T1 : struct
			where T2 : struct
			where T3 : struct
		{
			unchecked
			{
				int hash = 0;

				hash = arg1.GetHashCode();
				hash = 31 * hash + arg2.GetHashCode();
				// The third value uses 47 rather than 31.
				hash = 47 * hash + arg3.GetHashCode();

				return hash;
			}
		}

		public static int GetHashCodeParams<T>(params T[] list)
		{
			unchecked
			{
				int hash = 0;

				foreach (T value in list)
				{
					// Nulls are skipped, so (null, 5) and (5) both hash to 5.
					if (value != null)
						hash = 31 * hash + value.GetHashCode();
				}

				return hash;
			}
		}

		public static int GetHashCode<T>(IEnumerable<T> list)
		{
			unchecked
			{
				int hash = 0;

				// A null list throws NullReferenceException.
				foreach (T value in list)
				{
					if (value != null)
						hash = 31 * hash + value.GetHashCode();
				}

				return hash;
			}
		}

		public static int GetHashCodeForOrderNoMatterCollection<T>(IEnumerable<T> list)
		{
			unchecked
			{
				int hash = 0;
				int listSize = 0;

				foreach (T value in list)
				{
					if (value != null)
						hash += value.GetHashCode();

					++listSize;
				}

				// The count is added in, so {1, 2} and {2, 1} both give 31 * 3 + 2 = 95.
				hash = 31 * hash + listSize.GetHashCode();

				return hash;
			}
		}
	} // HashHelper
} // Common
