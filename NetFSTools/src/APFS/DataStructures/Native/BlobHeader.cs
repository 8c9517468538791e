/*
 * Blob header: a 64-bit field, a 32-byte HMAC, an 8-byte salt, then the blob itself as a Segment.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct BlobHeader
{
    internal UInt64 Unknown80;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    internal Byte[] Hmac;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    internal Byte[] Salt;
    internal Segment Blob;
}
