/*
 * HFS Plus extent record: eight start/count descriptors marshalled inline as a fixed by-value
 * array.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HfsPlusExtentRecord
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public HfsPlusExtentDescriptor[] extents;      /* array of extent descriptors */
}
