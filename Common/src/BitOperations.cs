/*
 * Splits a 16-bit value into bytes, reverses its byte order and tests single bits.
 */
using System;

namespace Common
{
	public static class BitOperations
	{
		public static byte Hi(short value)
		{
			return (byte) (value >> 8);
		}

		public static byte Lo(short value)
		{
			return (byte) (value & 0xFF);
		}

		public static short Swap(short value)
		{
			// On little-endian machines, Hi is read as the low byte, so 0x1234 becomes 0x3412.
			return BitConverter.ToInt16( new[] {Hi( value ), Lo( value )}, 0 );
		}

		public static bool CheckBit(byte value, byte bit)
		{
			return ((value >> bit) & 0x01) == 1;
		}
	} // BitOperations
} // Common
