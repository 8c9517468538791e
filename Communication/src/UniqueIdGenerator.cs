/*
 * Returns increasing ids starting at 1; Synchronized locks the type, so concurrent calls never get
 * the same id.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Communication
{
	public static class UniqueIdGenerator
	{
		private static long __LastId;
		
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal static long Get()
		{
			__LastId++;

			return __LastId;
		}
	}
}
