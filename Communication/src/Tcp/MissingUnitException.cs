/*
 * Exception type adding no data; callers can catch it by type.
 */
using System;

namespace Communication.Tcp
{
	public class MissingUnitException : Exception
	{
		public MissingUnitException() { }

		public MissingUnitException(string message) : base(message) { }
	}
}
