/*
 * Packed node descriptor: forward and backward sibling links, node kind byte, height and record
 * count.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	public struct BTNodeDescriptor
	{
		public uint fLink;
		public uint bLink;
		public byte kind;
		public byte height;
		public ushort numRecords;
		public ushort reserved;
	}
}
