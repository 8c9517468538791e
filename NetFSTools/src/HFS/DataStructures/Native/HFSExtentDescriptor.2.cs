/*
 * Packed HFS extent made of a 16-bit start block and a 16-bit block count.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	public struct HFSExtentDescriptor
	{
		public ushort startBlock;
		public ushort blockCount;
	}
}
