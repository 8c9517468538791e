/*
 * Packed 4-byte header made of two 16-bit values: an extent count and user data.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct APFS_ExtendedAttributesCollection
{
    internal readonly ushort NumberOfExtents;
    internal readonly ushort UserData;
}
