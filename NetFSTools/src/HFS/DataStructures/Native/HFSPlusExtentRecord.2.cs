/*
 * Wraps HFS+ extent descriptors; ByValArray with SizeConst 8 makes the marshaler copy exactly
 * eight inline elements.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
	public struct HFSPlusExtentRecord
	{
		[MarshalAs( UnmanagedType.ByValArray, SizeConst = 8 )]
        public HFSPlusExtentDescriptor[] extents; // variable sized array
	}
}
