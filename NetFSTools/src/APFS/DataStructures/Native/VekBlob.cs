/*
 * Packed 72-byte VEK blob: an 8-byte field, a UUID, Unknown82 and a 40-byte wrapped VEK, without
 * the iterations or salt that KekBlob has.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct VekBlob
{
    internal ulong Unknown80;
    internal APFS_UUID Uuid;
    internal KeyUnknown82 Unknown82;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
    internal byte[] WrappedVek;
}
