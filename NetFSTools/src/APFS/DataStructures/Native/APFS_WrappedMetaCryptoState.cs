/*
 * Packed 20-byte crypto state: two 16-bit version numbers, three 32-bit fields, a 16-bit key
 * revision and an unused 16-bit value.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct APFS_WrappedMetaCryptoState
{
    internal readonly ushort MajorVersion;
    internal readonly ushort MinorVersion;
    internal readonly uint CpFlags;
    internal readonly uint PersistentClass;
    internal readonly uint KeyOsVersion;
    internal readonly ushort KeyRevision;
    internal readonly ushort Unused;
}
