/*
 * Exception type with no extra members beyond the message constructor.
 */
using System;

namespace Communication.Tcp
{
	public class NotConnectedGatewayException : Exception
	{
		public NotConnectedGatewayException() { }

		public NotConnectedGatewayException(string message) : base(message) { }
	}
}
