/*
 * Exception type derived from CommunicationException with no extra state; all three constructors
 * pass their arguments straight to the base.
 */
using System;

namespace Communication.Tcp
{
	public class TcpCommunicationException : CommunicationException
	{
		public TcpCommunicationException() { }

		public TcpCommunicationException(string message) : base(message) { }

		public TcpCommunicationException(string message, Exception innerException) : base(message, innerException) { }
	}
}
