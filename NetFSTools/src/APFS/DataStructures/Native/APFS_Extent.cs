/*
 * Packed 24-byte extent holding a size, a block id and a crypto id; unlike most structs here, its
 * fields are writable.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct APFS_Extent
{
    public ulong SizeInBytes;
    public ulong BlockId;
    public ulong CryptoId;
}
