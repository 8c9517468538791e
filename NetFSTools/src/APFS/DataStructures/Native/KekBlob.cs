/*
 * Packed 96-byte KEK blob: an 8-byte field, a 16-byte UUID, the 8-byte Unknown82, a 40-byte
 * wrapped KEK, a 64-bit iteration count and a 16-byte salt.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct KekBlob
{
    internal ulong Unknown80;
    internal APFS_UUID Uuid;
    internal KeyUnknown82 Unknown82;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
    internal byte[] WrappedKek;
    internal ulong Iterations;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    internal byte[] Salt;
}
