/*
 * Exception type with no added state; only its type distinguishes it.
 */
using System;

namespace Communication.Tcp
{
	public class MissingGatewayException : Exception
	{
		public MissingGatewayException() { }

		public MissingGatewayException(string message) : base(message) { }
	}
}
