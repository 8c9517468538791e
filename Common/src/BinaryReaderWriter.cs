/*
 * Reads and writes integers and raw bytes at one cursor over a byte array, using BitConverter and
 * so the machine's byte order. Reads and writes share the same position. Writing past the end
 * grows the array to exactly the needed length, while reads never grow it and fail when too few
 * bytes remain. Read<T> maps T to a format, which fixes both how the bytes are decoded and how far
 * the cursor moves.
 */
using System;

namespace Common
{
	public class BinaryReaderWriter
	{
		/// <summary>
		/// A supplied array is used as the buffer itself, and reading starts at its first byte.
		/// </summary>
		public BinaryReaderWriter(byte[] bytes = null)
		{
			__Bytes = bytes;
			__Position = 0;

			// With no array given, writing starts into an empty buffer that grows as needed.
			if (bytes == null)
				__Bytes = new byte[0];
		}

		/// <summary>
		/// After a write has grown the buffer, Array.Resize has put it in a new array, so an array
		/// fetched earlier no longer reflects later writes.
		/// </summary>
		public byte[] Data
		{
			get { return __Bytes; }
		}

		private enum DataFormat
		{
			Int8,
			Int16,
			Int32,
			Int64,
			UInt8,
			UInt16,
			UInt32,
			UInt64
		}

		private int GetDataLength(DataFormat format)
		{
			switch (format)
			{
				case DataFormat.Int8:
					return sizeof(sbyte);
				case DataFormat.Int16:
					return sizeof(short);
				case DataFormat.Int32:
					return sizeof(int);
				case DataFormat.Int64:
					return sizeof(long);
				case DataFormat.UInt8:
					return sizeof(byte);
				case DataFormat.UInt16:
					return sizeof(ushort);
				case DataFormat.UInt32:
					return sizeof(uint);
				case DataFormat.UInt64:
					return sizeof(ulong);
				default:
					throw new ArgumentOutOfRangeException( "format" );
			}
		}

		/// <summary>
		/// Any type other than the eight integer types throws ArgumentException here, before the
		/// cursor moves.
		/// </summary>
		private DataFormat GetForamt(Type t)
		{
			if (t == typeof(sbyte))
				return DataFormat.Int8;
			if (t == typeof(short))
				return DataFormat.Int16;
			if (t == typeof(int))
				return DataFormat.Int32;
			if (t == typeof(long))
				return DataFormat.Int64;

			if (t == typeof(byte))
				return DataFormat.UInt8;
			if (t == typeof(ushort))
				return DataFormat.UInt16;
			if (t == typeof(uint))
				return DataFormat.UInt32;
			if (t == typeof(ulong))
				return DataFormat.UInt64;

			throw new ArgumentException("t");
		}
	
		private void WriteBytesToBytes(byte[] val)
		{
			//resize if need
			if (__Position + val.Length > __Bytes.Length)
			{
				// Example: with length 4, position 2 and a 4-byte value, the overshoot is 2, so
				// the array becomes 6 bytes long.
				int diff = Math.Abs(__Bytes.Length - (__Position + val.Length));
				Array.Resize(ref __Bytes, __Bytes.Length + diff);
			}

			Array.Copy(val, 0, __Bytes, __Position, val.Length);
			__Position += val.Length;
		}

		/// <summary>
		/// For T = int at position 3, four bytes are decoded from index 3 and the position becomes
		/// 7.
		/// </summary>
		public T Read<T>()
			where T : struct
		{
			DataFormat format = GetForamt(typeof(T));

			try
			{
				// ReSharper disable PossibleInvalidCastException

				switch (format)
				{
					case DataFormat.Int8:
						return (T) (object) (sbyte) __Bytes[__Position];
					case DataFormat.Int16:
						return (T) (object) BitConverter.ToInt16(__Bytes, __Position);
					case DataFormat.Int32:
						return (T) (object) BitConverter.ToInt32(__Bytes, __Position);
					case DataFormat.Int64:
						return (T) (object) BitConverter.ToInt64(__Bytes, __Position);
					case DataFormat.UInt8:
						return (T)(object)__Bytes[__Position];
					case DataFormat.UInt16:
						return (T) (object) BitConverter.ToUInt16(__Bytes, __Position);
					case DataFormat.UInt32:
						return (T) (object) BitConverter.ToUInt32(__Bytes, __Position);
					case DataFormat.UInt64:
						return (T) (object) BitConverter.ToUInt64(__Bytes, __Position);
					default:
						throw new Exception("format");
				}
				// ReSharper restore PossibleInvalidCastException
			}
			finally
			{
				// The cursor advances even when the read above throws for lack of bytes.
				__Position += GetDataLength( format );
			}
		}

		public void Write(byte val)
		{
			WriteBytesToBytes(new[] {val});
		}

		public void Write(short val)
		{
			WriteBytesToBytes(BitConverter.GetBytes(val));
		}

		public void Write(int val)
		{
			WriteBytesToBytes(BitConverter.GetBytes(val));
		}
		
		public void Write(long val)
		{
			WriteBytesToBytes(BitConverter.GetBytes(val));
		}

		public void Write(sbyte val)
		{
			WriteBytesToBytes(new[] {(byte) val});
		}

		public void Write(ushort val)
		{
			WriteBytesToBytes(BitConverter.GetBytes(val));
		}

		public void Write(uint val)
		{
			WriteBytesToBytes(BitConverter.GetBytes(val));
		}

		public void Write(ulong val)
		{
			WriteBytesToBytes(BitConverter.GetBytes(val));
		}

		public void Write(byte[] val)
		{
			Check.Requires( val != null, "val" );
			WriteBytesToBytes( val );
		}

		/// <summary>
		/// Array.Copy throws when fewer than length bytes remain; in that case the position stays
		/// where it was.
		/// </summary>
		public byte[] GetRaw(int length)
		{
			byte[] res = new byte[length];
			Array.Copy( __Bytes, __Position, res, 0, length );
			__Position += length;
			return res;
		}

		/// <summary>
		/// No bounds check is made, so the cursor can move past the end, and CheckDataEnd then
		/// returns false.
		/// </summary>
		public void SkipRead(int length)
		{
			__Position += length;
		}

		public void SkipWrite(int length)
		{
			// Reserves length zero bytes at the cursor, growing the buffer if needed.
			WriteBytesToBytes(new byte[length]);
		}

		public bool CheckDataEnd()
		{
			// True only when the cursor sits exactly at the end, not beyond it.
			return __Bytes.Length == __Position;
		}

		private byte[] __Bytes;
		private int __Position;
	} // BinaryReaderWriter
} // Common
