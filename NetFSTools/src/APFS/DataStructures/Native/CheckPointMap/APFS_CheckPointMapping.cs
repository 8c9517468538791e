/*
 * Packed 40-byte checkpoint mapping: type, subtype, size and pad as 32-bit values, then the
 * Fs_oid, Oid and Paddr 64-bit values.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native.CheckPointMap;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct APFS_CheckPointMapping
{
    public readonly uint Type;
    public readonly uint Subtype;
    public readonly uint Size;
    public readonly uint Pad;
    public readonly ulong Fs_oid;
    public readonly ulong Oid;
    public readonly ulong Paddr;
}
