/*
 * Packed 40-byte data-stream record of five 64-bit values: a logical size, an allocated size, a
 * default crypto id and two byte counters.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct APFS_InformationAboutDataStream
{
    internal readonly ulong Size;
    internal readonly ulong AllocatedSize;
    internal readonly ulong DefaultCryptoId;
    internal readonly ulong TotalBytesWritten;
    internal readonly ulong TotalBytesRead;
}
