/*
 * Keeps a process-wide pool of eight TCP socket containers on consecutive ports starting at
 * SOCKET_POOL_BASE_PORT_NUMBER, each marked busy or free in a dictionary guarded by one lock.
 * Callers take a container with Allocate, which blocks until one is usable, and hand it back with
 * Free, which signals the wait handle. Properties report connection state across the pool, and
 * ForEachSocket runs an action on every container under the lock.
 */
using Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace Communication.Tcp
{
	internal class SocketPool
	{
		private const int SOCKET_COUNT = 8;
		private static volatile SocketPool __Instance;
		private static object __InstanceLocker = new object();

		private EventWaitHandle __AllocationHandle;
		/// <summary>
		/// Value true means handed out; false means free.
		/// </summary>
		private Dictionary<SocketContainer, bool> __Sockets = new Dictionary<SocketContainer, bool>(SOCKET_COUNT);
		private object __Locker = new object();

		#region Constructors

		public SocketPool()
		{
			// AutoReset: each Set releases one waiting Allocate, which then rescans; with no
			// waiter the signal stays set for the next wait.
			__AllocationHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

			for (ushort i = 0; i < SOCKET_COUNT; i++)
			{
				__Sockets.Add(
					SocketContainer.Create(
						new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp),
						(ushort)(CommunicationConstants.SOCKET_POOL_BASE_PORT_NUMBER + i)),
					false);
			}
		}

		#endregion

		public static SocketPool Instance
		{
			get
			{
				// Double-checked locking; the field is volatile so a fully built pool is seen
				// after the first check.
				if (__Instance == null)
				{
					lock (__InstanceLocker)
					{
						if (__Instance == null)
						{
							__Instance = new SocketPool();
						}
					}
				}

				return __Instance;
			}
		}

		public List<SocketContainer> Sockets
		{
			get
			{
				lock (__Locker)
				{
					return __Sockets.Keys.ToList();
				}
			}
		}

		public bool AllSocketsConnected
		{
			get
			{
				lock (__Locker)
				{
					foreach (var socket in __Sockets)
					{
						if (!socket.Key.Socket.Connected)
						{
							return false;
						}
					}
				}

				return true;
			}
		}

		public bool AtLeast2SocketsConnected
		{
			get
			{
				lock (__Locker)
				{
					int count = 0;

					foreach (var socket in __Sockets)
					{
						if (socket.Key.Socket.Connected)
						{
							count++;
						}

						// Returns as soon as a second connected socket is counted.
						if (count >= 2)
						{
							return true;
						}
					}
				}

				return false;
			}
		}

		public object Locker
		{
			get
			{
				return __Locker;
			}
		}

		public SocketContainer Allocate()
		{
			do
			{
				lock (__Locker)
				{
					foreach (var pair in __Sockets)
					{
						// A free container that is connected is preferred.
						if (!pair.Value && pair.Key.IsSocketConnected)
						{
							__Sockets[pair.Key] = true;
							return pair.Key;
						}
					}

					// Only when no container is connected is any free one handed out; if some are
					// connected but all of those are busy, the loop waits for a Free.
					if (__Sockets.All(socket => !socket.Key.IsSocketConnected))
					{
						var sc = __Sockets.FirstOrDefault(s => s.Value == false).Key;
						
						if (sc != null)
						{
							__Sockets[sc] = true;
							return sc;
						}
					}
				}
			}
			while (__AllocationHandle.WaitOne());

			throw new InvalidOperationException("SocketPool.Allocate()");
		}

		public void Free(SocketContainer socketContainer)
		{
			if (socketContainer == null)
			{
				throw new ArgumentNullException("socketContainer");
			}

			lock (__Locker)
			{
				try
				{
					// Marks the container free and wakes one waiting Allocate.
					__Sockets[socketContainer] = false;
					__AllocationHandle.Set();
				}
				catch (KeyNotFoundException)
				{
				}
			}
		}

		public void ForEachSocket(Action<SocketContainer> action)
		{
			if (action == null)
			{
				throw new ArgumentNullException("action");
			}

			lock (__Locker)
			{
				// Iterates over the copy from Sockets, so the catch can write into the dictionary
				// without breaking enumeration; taking __Locker again there is allowed because
				// Monitor locks are reentrant.
				foreach (var socket in Sockets)
				{
					// If the action throws, the container is marked handed out, so Allocate skips
					// it until Free is called for it.
					try
					{
						action.Invoke(socket);
					}
					catch { __Sockets[socket] = true; }
				}
			}
		}
	}
}
