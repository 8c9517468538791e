/*
 * Packed 8-byte key bag header: a version, a key count and a byte count.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct KeyBagHeader
{
    public readonly ushort Version;
    public readonly ushort NoOfKeys;
    public readonly uint NoOfBytes;
}
