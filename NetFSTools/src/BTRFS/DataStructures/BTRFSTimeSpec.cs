/*
 * Packed 12-byte btrfs timestamp: 64-bit seconds, then 32-bit nanoseconds.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.BTRFS.DataStructures;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
readonly struct BTRFSTimeSpec
{
    public readonly ulong Sec;
    public readonly uint Nsec;
}
