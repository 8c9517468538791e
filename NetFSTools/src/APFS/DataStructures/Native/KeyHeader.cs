/*
 * Packed 24-byte key header: a 16-byte UUID, 16-bit type and length, and a 32-bit field.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct KeyHeader
{
    public readonly APFS_UUID Uuid;
    public readonly ushort Type;
    public readonly ushort Length;
    public readonly uint Unknown;
}
