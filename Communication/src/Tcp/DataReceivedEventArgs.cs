/*
 * Carries one received chunk to event handlers: the byte array, a count of its bytes, and the
 * socket container it came from, whose ReceiveInfoType is exposed while the container itself stays
 * internal.
 */
using System;

namespace Communication.Tcp
{
	public sealed class DataReceivedEventArgs : EventArgs
	{
		private readonly byte[] __ByteData;
		private readonly int __DataLength;
		private readonly SocketContainer __ReceiveSocket;

		internal DataReceivedEventArgs(byte[] byteData, int dataLength, SocketContainer receiveSocket)
		{
			__ByteData = byteData ?? throw new ArgumentNullException("byteData");
			// dataLength is stored without being checked against byteData.Length.
			__DataLength = dataLength;
			__ReceiveSocket = receiveSocket ?? throw new ArgumentNullException("receiveSocket");
		}

		public byte[] ByteData
		{
			get
			{
				return __ByteData;
			}
		}

		public int DataLength
		{
			get
			{
				return __DataLength;
			}
		}

		public ReceiveInfoType InformationType
		{
			get
			{
				return ReceiveSocket.ReceiveInfoType;
			}
		}

		internal SocketContainer ReceiveSocket
		{
			get
			{
				return __ReceiveSocket;
			}
		}
	}
}
