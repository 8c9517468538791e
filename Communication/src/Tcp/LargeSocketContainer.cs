/*
 * A container created with no socket and typed Large, whose buffers come from GetDataBuffer below.
 */
using System.Net.Sockets;

namespace Communication.Tcp
{
	internal class LargeSocketContainer : SocketContainer
	{
		private readonly byte[] __Data;

		protected internal LargeSocketContainer(ushort portNumber) :
			base(null, portNumber, ReceiveInfoType.Large)
		{
			__Data = new byte[CommunicationConstants.DATA_TRANSFER_BUFFER_SIZE];
		}

		internal override byte[] GetDataBuffer(int bufferSize)
		{
			// Requests of up to 100000 bytes get a new array from the base class.
			if (bufferSize <= 100000)
			{
				return base.GetDataBuffer(bufferSize);
			}

			// Larger requests get the same preallocated array on every call, sized
			// DATA_TRANSFER_BUFFER_SIZE regardless of bufferSize, so each large request reuses its
			// contents.
			return __Data;
		}
	}
}
