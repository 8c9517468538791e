/*
 * Packed 18-byte record; Pack = 1 removes the trailing padding that would round it up to 24 bytes.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct APFS_Name
{
    public readonly ulong Id;
    public readonly ulong TimeStamp;
    public readonly ushort Flags;
}
