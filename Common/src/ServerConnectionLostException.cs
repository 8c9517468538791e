/*
 * Exception raised when the server connection is lost, with the three usual Exception constructors
 * passing their arguments to the base class.
 */
using System;

namespace Common
{
    public class ServerConnectionLostException : Exception
    {
        public ServerConnectionLostException() : base()
        { }

        public ServerConnectionLostException(string message)
            : base(message)
        { }

        public ServerConnectionLostException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
