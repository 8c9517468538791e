/*
 * Rectangle stored as top, left, bottom and right 16-bit coordinates.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct Rect
{
    public short top;
    public short left;
    public short bottom;
    public short right;
}
