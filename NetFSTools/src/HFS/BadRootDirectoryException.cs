using System;

namespace NetFSTools.HFS
{
	/// <summary>
	///     If a user tries to put the root directory or allocation file as the target
	///     for a filesystems operation, this exception is thrown.
	/// </summary>
	[Serializable]
	public class BadRootDirectoryException : Exception
	{
		/// <summary>
		/// Parameterless form; the message is left to the base Exception default.
		/// </summary>
		public BadRootDirectoryException()
		{ }

		public BadRootDirectoryException(string message)
			: base(message)
		{ }
	}
}
