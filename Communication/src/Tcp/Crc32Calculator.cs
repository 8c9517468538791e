using System;

namespace Communication.Tcp
	{
	public static class Crc32Calculator
		{
		private static readonly uint[] __Table;
		private const uint TABLE_POLYNOM = 0xEDB88320;
		private const uint CRC_SEED = 0xFFFFFFFF;
		 
		static Crc32Calculator()
			{
			// Lookup table for the reflected polynomial: each entry is the byte value shifted
			// right eight times, xoring the polynomial whenever the low bit was set.
			__Table = new uint[256];
			for(int i = 0; i < __Table.Length; ++i)
				{
				// ReSharper disable once TooWideLocalVariableScope
				uint entry;
				entry = (uint)i;
				for(int j = 8; j > 0; --j)
					{
					if((entry & 1) == 1)
						{
						entry = (entry >> 1) ^ TABLE_POLYNOM;
						}
					else
						{
						entry >>= 1;
						}
					}
				__Table[i] = entry;
				}
			}

		/// <summary>
		/// Computes crc32 for array
		/// </summary>
		/// <param name="buffer">array with byte data</param>
		/// <returns>crc32 of input array</returns>
		public static uint Process(byte[] buffer)
			{
			return Process(buffer, 0, buffer.Length);
			}

		/// <summary>
		/// Computes crc32 for array
		/// </summary>
		/// <param name="buffer">array with byte data</param>
		/// <param name="startIndex">index of first data byte</param>
		/// <param name="length">number of bytes to procedd</param>
		/// <returns>crc32 of input array</returns>
		public static uint Process(byte[] buffer, int startIndex, int length)
			{
			if(buffer == null)
				{
				throw new ArgumentNullException("buffer");
				}
				  
			// A zero-length range is rejected when startIndex equals the buffer length, so an
			// empty buffer always throws here, even through the one-argument overload.
			if(startIndex < 0 || startIndex >= buffer.Length)
				{
				throw new ArgumentOutOfRangeException("startIndex");
				}

			if(length < 0 || startIndex + length > buffer.Length)
				{
				throw new ArgumentOutOfRangeException("length");
				}

			unchecked
				{
				uint crcFull = 0;
				// Starts from all ones and inverts at the end; e.g. the ASCII bytes "123456789"
				// give 0xCBF43926.
				crcFull = crcFull ^ CRC_SEED;
				for(int i = startIndex; i < startIndex + length; i++)
					{
					// The low byte of the running value xored with the input byte picks the table
					// entry; the rest shifts down eight bits.
					crcFull = (__Table[(crcFull ^ (uint)buffer[i]) & 0xFF]) ^ (crcFull >> 8);
					}
				return crcFull ^= CRC_SEED;
				}
			}

		public static byte ProcessSimpleSum(params byte[][] buffer)
			{
			return 1;
			}
		}
	}
