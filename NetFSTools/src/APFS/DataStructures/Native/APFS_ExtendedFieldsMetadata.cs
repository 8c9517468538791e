/*
 * Packed 4-byte descriptor of one extended field: a type byte, a flags byte and a 16-bit size.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct APFS_ExtendedFieldsMetadata
{
    internal readonly byte Type;
    internal readonly byte Flags;
    internal readonly ushort Size;
}
