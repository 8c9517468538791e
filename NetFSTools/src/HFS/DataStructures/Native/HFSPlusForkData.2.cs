/*
 * Packed HFS+ fork: logicalSize gives the byte length, and eight inline extents are marshaled,
 * with any further extents coming from the overflow tree.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	public struct HFSPlusForkData
	{ 
        public ulong logicalSize;
        public uint clumpSize;
        public uint totalBlocks;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=8)]
        public HFSPlusExtentDescriptor[] extents;
	}
}
