/*
 * Immutable event data for a reconnection attempt, holding two flags set once in the constructor:
 * whether the attempt has finished and whether it succeeded.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Communication
{
	public class TryReconnectEventArgs : EventArgs
	{
		private readonly bool __Finished;
		private readonly bool __Succeeded;

		public TryReconnectEventArgs(bool finished, bool succeeded)
		{
			__Finished = finished;
			__Succeeded = succeeded;
		}

		public bool Finished
		{
			get
			{
				return __Finished;
			}
		}

		public bool Succeeded
		{
			get
			{
				return __Succeeded;
			}
		}
	}
}
