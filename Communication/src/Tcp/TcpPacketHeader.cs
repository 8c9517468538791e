using System;

namespace Communication.Tcp
	{
    /// <summary>
    /// Structure that represents a header of the packet
    /// </summary>
    /// <remarks>
    /// Used type of struct only because it's size can't be more than 16 bytes even in 64 bit OS.
    /// </remarks>
	public struct TcpPacketHeader
		{
		/// <summary>
		/// Five bytes on the wire: a four-byte length followed by a one-byte checksum field.
		/// </summary>
		private readonly static Int32 __Size = 5;
		/// <summary>
		/// Default value: zero length and zero checksum.
		/// </summary>
		private readonly static TcpPacketHeader __Empty = new TcpPacketHeader();
		private Int32 __Length;
		private Byte __Crc32;

		public TcpPacketHeader(Int32 length, Byte crc32)
			{
			this.__Length = length;
			this.__Crc32 = crc32;
			}

		public static TcpPacketHeader Empty { get { return __Empty; } }
		public static Int32 Size { get { return __Size; } }

		public Int32 Length
			{
			get { return this.__Length; }
			set { this.__Length = value; }
			}

		public Byte Crc32
			{
			get { return this.__Crc32; }
			set { this.__Crc32 = value; }
			}

		/// <summary>
		/// Writes the header's five bytes at the start of buffer: the length big-endian, as the
		/// unit's side is Java, then the checksum byte.
		/// </summary>
		public void WriteTo(Byte[] buffer)
			{
			for(int i = 0; i < 4; i++) { buffer[i] = (Byte)(this.__Length >> (24 - 8 * i)); }
			buffer[4] = this.__Crc32;
			}

		public static TcpPacketHeader ReadFrom(Byte[] buffer)
			{
			return new TcpPacketHeader((buffer[0] << 24) | (buffer[1] << 16) | (buffer[2] << 8) | buffer[3], buffer[4]);
			}

		public override Boolean Equals(Object obj)
			{
			if(obj == null) { return false; }
			// Comparison is by exact type, then field by field; GetHashCode is not overridden to
			// match.
			if(obj.GetType() != this.GetType()) { return false; }
			TcpPacketHeader source = (TcpPacketHeader)obj;
			return ((this.__Length == source.Length) && (this.__Crc32 == source.Crc32));
			}
		}
	}
