/*
 * Argument guards that throw once a condition is false.
 */
using System;

namespace Common
{
	public static class Check
	{
		public static void NotNull<T>(T arg, string userMessage = "")
		{
			if (arg == null)
				throw new ArgumentNullException( string.IsNullOrEmpty( userMessage ) ? "arg" : userMessage );
		}

		public static void Requires(bool condition, string userMessage = "")
		{
			if (condition == false)
				throw new ArgumentException( string.IsNullOrEmpty( userMessage ) ? condition.ToString() : userMessage, userMessage );
		}

		public static void Requires<T>(bool condition, params object[] args) where T : Exception
		{
			if (condition == false)
				throw Activator.CreateInstance( typeof ( T ), args ) as T;
		}

		public static void Requires<T>(bool condition, string userMessage = "") where T : Exception
		{
			// Passes the message as the single argument, so T needs a constructor that takes one
			// string.
			Requires<T>( condition, new object[] { string.IsNullOrEmpty( userMessage ) ? condition.ToString() : userMessage } );
		}
	} // Check
} // Common
