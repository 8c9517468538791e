/*
 * Classic HFS extent record: three descriptors marshalled inline as a fixed by-value array.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HFSExtentRecord
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
    public HfsExtentDescriptor[] extents;
}
