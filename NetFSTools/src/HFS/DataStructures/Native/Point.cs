/*
 * Point stored as a vertical then a horizontal 16-bit coordinate.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct Point
{
    public short v;
    public short h;
}
