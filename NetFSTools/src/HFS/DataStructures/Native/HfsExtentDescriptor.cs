/*
 * Classic HFS extent: 16-bit starting allocation block and 16-bit block count.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct HfsExtentDescriptor
{
    public ushort startBlock;
    public ushort blockCount;
}
