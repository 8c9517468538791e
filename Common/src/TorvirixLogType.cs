/*
 * Hashes is default, 0, so an unset value reads as Hashes.
 */
using System.Diagnostics.CodeAnalysis;

namespace Common
{
	[SuppressMessage( "ReSharper", "InconsistentNaming" )]
	public enum TorvirixLogType
	{
		Hashes  = default,
		Buffers = 1,
		FIS     = 2
	}
}
