/*
 * Reads from a linear space into a managed array by pinning the array and wrapping its address as
 * a Segment.
 */
using System;
using Common;

namespace NetFSTools
{
	public static class LinearSpaceHelpers
	{
		public const ulong LINEAR_SIZE_NO_LIMIT = ulong.MaxValue;

		public static void ReadData(ILinearSpace space, ulong startPos, uint size, byte[] destination)
		{
			unsafe
			{
				// An empty array throws IndexOutOfRangeException here, because element 0 does not
				// exist.
				fixed (byte* pdest = &destination[0])
				{
					Segment s = new Segment((IntPtr) pdest, (uint)destination.Length, false);

					try
					{
						space.ReadData(startPos, size, s);
					}
					finally
					{
						GC.SuppressFinalize(s);
					}
				}
			}
		}
	}
}
