/*
 * Bundles one socket with its port number, a lock object supplied by the caller, a six-byte header
 * buffer and a data buffer whose size comes from a shared constant.
 */
namespace Communication.Tcp
{
    class SocketInfo
    {
        public SocketInfo(System.Net.Sockets.Socket socket, ushort portNumber, object locker)
        {
            this.Socket = socket;
            this.PortNumber = portNumber;
            this.LockObject = locker;
            this.Header = new byte[6];
            this.Data = new byte[CommunicationConstants.DATA_TRANSFER_BUFFER_SIZE];
        }

        public System.Net.Sockets.Socket Socket { get; internal set; }

        public ushort PortNumber { get; private set; }

        /// <summary>
        /// The caller passes the lock in rather than it being created here, so several instances
        /// can share one.
        /// </summary>
        public object LockObject { get; private set; }

        public byte[] Header { get; internal set; }

        public byte[] Data { get; internal set; }
    }
}
