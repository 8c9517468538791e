/*
 * Packed 16-byte UUID, held as a raw byte array marshaled by value.
 */
using System.Runtime.InteropServices;

#pragma warning disable CS0169, CS0414

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct APFS_UUID
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    internal readonly byte[] UUID;
}
