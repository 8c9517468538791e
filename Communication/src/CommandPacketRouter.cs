using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Communication.Tcp;

namespace Communication
{
	/// <summary>
	/// TCP client of one DiskSense unit. Commands go over the pooled sockets on the ports from
	/// SOCKET_POOL_BASE_PORT_NUMBER on, large data over the socket on DEFAULT_LARGE_PORT. Each
	/// packet is a TcpPacketHeader followed by a DataPacket from BinaryDataFormatter, and each is
	/// answered by one packet of the same form.
	/// </summary>
	public class CommandPacketRouter
	{
		private const int CONNECT_TIMEOUT = 5000;

		private readonly string __IP;
		private readonly SocketPool __SocketPool = new SocketPool();
		private readonly SocketContainer __LargeSocket = SocketContainer.Create(CommunicationConstants.DEFAULT_LARGE_PORT, ReceiveInfoType.Large);
		private readonly BinaryDataFormatter __Formatter = new BinaryDataFormatter();
		private volatile bool __Stopped;

		public CommandPacketRouter(string ip)
		{
			__IP = ip;
		}

		public string CurrentIP
		{
			get { return __IP; }
		}

		public bool IsConnected
		{
			get { return !__Stopped && __LargeSocket.IsSocketConnected && __SocketPool.AllSocketsConnected; }
		}

		/// <summary>
		/// Connects every pooled socket and the large-data socket; any failure closes them all and
		/// raises TcpCommunicationException.
		/// </summary>
		public void ConnectToServer(CancellationToken cancellationToken)
		{
			IPAddress address;
			if (!IPAddress.TryParse(__IP, out address))
			{
				throw new TcpCommunicationException("Invalid DiskSense unit address: " + __IP);
			}
			try
			{
				foreach (SocketContainer container in __SocketPool.Sockets)
				{
					Connect(container, address, cancellationToken);
				}
				Connect(__LargeSocket, address, cancellationToken);
			}
			catch (CommunicationException)
			{
				Stop();
				throw;
			}
		}

		private static void Connect(SocketContainer container, IPAddress address, CancellationToken cancellationToken)
		{
			if (container.Socket == null) container.Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			container.Socket.SendTimeout = CommunicationConstants.SERVER_SEND_TIMEOUT;
			container.SetReceiveTimeout(CommunicationConstants.SERVER_RECEIVE_TIMEOUT);
			try
			{
				IAsyncResult result = container.Socket.BeginConnect(address, container.PortNumber, null, null);
				if (WaitHandle.WaitAny(new[] { result.AsyncWaitHandle, cancellationToken.WaitHandle }, CONNECT_TIMEOUT) != 0)
				{
					container.CloseSocket();
					throw new TcpCommunicationException("No answer from " + address + ":" + container.PortNumber);
				}
				container.Socket.EndConnect(result);
			}
			catch (SocketException e)
			{
				throw new TcpCommunicationException("Cannot connect to " + address + ":" + container.PortNumber + ". " + e.Message, e);
			}
		}

		/// <summary>
		/// Sends the packet over a pooled socket and returns the unit's answer.
		/// </summary>
		public DataPacket Send(DataPacket packet)
		{
			SocketContainer container = __SocketPool.Allocate();
			try
			{
				return Exchange(container, packet);
			}
			finally
			{
				__SocketPool.Free(container);
			}
		}

		/// <summary>
		/// Sends the packet over the large-data socket and returns the unit's answer.
		/// </summary>
		public DataPacket SendLarge(DataPacket packet)
		{
			return Exchange(__LargeSocket, packet);
		}

		private DataPacket Exchange(SocketContainer container, DataPacket packet)
		{
			byte[] data = __Formatter.Serialize(packet);
			DataPacket answer;
			lock (container.LockObject)
			{
				if (__Stopped || !container.IsSocketConnected)
				{
					throw new TcpCommunicationException("Not connected to DiskSense unit " + __IP);
				}
				try
				{
					new TcpPacketHeader(data.Length, Crc32Calculator.ProcessSimpleSum(data)).WriteTo(container.Header);
					SendAll(container.Socket, container.Header, TcpPacketHeader.Size);
					SendAll(container.Socket, data, data.Length);

					ReceiveAll(container.Socket, container.Header, TcpPacketHeader.Size);
					int length = TcpPacketHeader.ReadFrom(container.Header).Length;
					byte[] buffer = container.GetDataBuffer(length);
					ReceiveAll(container.Socket, buffer, length);
					answer = __Formatter.Deserialize(buffer, length);
				}
				catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
				{
					container.CloseSocket();
					throw new TcpCommunicationException("Connection to DiskSense unit " + __IP + " lost. " + e.Message, e);
				}
			}
			if (answer.IsException)
			{
				string message = answer.DataValues.Length > 0 ? answer.DataValues[0].Value as string : null;
				throw new ErrorOnUnitException(message ?? "Error on unit in " + answer.CommandName);
			}
			return answer;
		}

		private static void SendAll(Socket socket, byte[] buffer, int length)
		{
			int sent = 0;
			while (sent < length)
			{
				sent += socket.Send(buffer, sent, length - sent, SocketFlags.None);
			}
		}

		private static void ReceiveAll(Socket socket, byte[] buffer, int length)
		{
			int received = 0;
			while (received < length)
			{
				int n = socket.Receive(buffer, received, length - received, SocketFlags.None);
				// The unit closed the connection.
				if (n == 0) throw new SocketException((int)SocketError.ConnectionReset);
				received += n;
			}
		}

		/// <summary>
		/// Closes every socket; the router is not used again after this.
		/// </summary>
		public void Stop()
		{
			__Stopped = true;
			foreach (SocketContainer container in __SocketPool.Sockets)
			{
				container.Socket?.Close();
			}
			__LargeSocket.Socket?.Close();
		}
	}
}
