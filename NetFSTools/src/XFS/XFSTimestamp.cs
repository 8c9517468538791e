/*
 * Eight-byte timestamp: whole seconds plus a nanosecond part, both unsigned 32-bit.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.XFS
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public readonly struct XFSTimestamp
    {
        public readonly uint Seconds;
        public readonly uint Nanoseconds;
    }
}
