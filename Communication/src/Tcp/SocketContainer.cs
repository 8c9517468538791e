/*
 * Wraps a socket with its port number, the kind of data it receives, a lock object, a 6-byte
 * header array and its own serializer. Instances come from the Create factories: one wraps an
 * existing socket, the other starts with no socket and returns a LargeSocketContainer for the
 * Large type. ListExtensions adds an add-or-replace helper for lists.
 */
using Communication.Incoming;
using Communication.Tcp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace Communication.Tcp
{
	internal static class ListExtensions
	{
		internal static void AddOrReplace<T>(this List<T> list, T item, Func<T, T, bool> equalsFunc)
		{
			// Only the first element matching equalsFunc is removed, then item is appended at the
			// end, so a replaced item moves to the back; with no match it is simply appended.
			var itemToRemove = list.FirstOrDefault(it => equalsFunc(it, item));

			if (itemToRemove != null)
			{
				list.Remove(itemToRemove);
			}

			list.Add(item);
		}
	}



	internal class SocketContainer
	{
		internal QuickCommandSerializer Serializer
		{
			get;
		} = new QuickCommandSerializer();

		protected SocketContainer(
			Socket socket,
			ushort portNumber,
			ReceiveInfoType receiveInfoType = ReceiveInfoType.Answer)
		{
			Socket = socket;
			PortNumber = portNumber;
			ReceiveInfoType = receiveInfoType;
			LockObject = new object();
			Header = new byte[6];
		}

		public Socket Socket
		{
			get;
			internal set;
		}

		public ushort PortNumber
		{
			get;
			private set;
		}

		public ReceiveInfoType ReceiveInfoType
		{
			get;
			private set;
		}

		public object LockObject
		{
			get;
			private set;
		}

		public byte[] Header
		{
			get;
			internal set;
		}

		internal bool IsSocketConnected
		{
			get
			{
				// False while no socket has been assigned, as with containers from the port-only
				// Create.
				return Socket != null && Socket.Connected;
			}
		}

		internal void SetReceiveTimeout(int receiveTimeout)
		{
			// Requires Socket to be set; containers made by the port-only Create start with it
			// null.
			Socket.ReceiveTimeout = receiveTimeout;
		}

		internal void CloseSocket()
		{
			Socket.Close();
		}
		
		/// <summary>
		/// This version allocates a new array on each call; LargeSocketContainer overrides it to
		/// reuse one array for large sizes.
		/// </summary>
		internal virtual byte[] GetDataBuffer(int bufferSize)
		{
			return new byte[bufferSize];
		}

		public static SocketContainer Create(Socket socket, ushort portNumber, ReceiveInfoType receiveInfoType = ReceiveInfoType.Answer)
		{
			return new SocketContainer(socket, portNumber, receiveInfoType);
		}

		public static SocketContainer Create(ushort portNumber, ReceiveInfoType receiveInfoType = ReceiveInfoType.Answer)
		{
			// Large yields a LargeSocketContainer; every other type gets a plain container whose
			// Socket is null until assigned.
			if (receiveInfoType == ReceiveInfoType.Large)
			{
				return new LargeSocketContainer(portNumber);
			}

			return new SocketContainer(null, portNumber, receiveInfoType);
		}
	}
}
