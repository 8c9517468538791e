/*
 * Packed 40-byte free-queue record whose fields sit at offsets 0, 8, 16, 24, 26, 28 and 32.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct APFS_FreeQueue
{
    internal readonly ulong Count;
    internal readonly ulong TreeOid;
    internal readonly ulong OldestXid;
    internal readonly ushort TreeNodeLimit;
    /// <summary>
    /// Pad16 and Pad32 fill offsets 26 to 31 after the 16-bit TreeNodeLimit, so Reserved starts at
    /// offset 32.
    /// </summary>
    internal readonly ushort Pad16;
    internal readonly uint Pad32;
    internal readonly ulong Reserved;
}
