/*
 * Packed 48-byte record: a 32-byte id, then a 64-bit timestamp and the last transaction id.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct APFS_ModifiedBy
{
    private const int APFS_MODIFIED_NAMELEN = 32;
    /// <summary>
    /// The ByValArray size makes marshaling copy exactly 32 bytes into Id.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = APFS_MODIFIED_NAMELEN)]
    internal readonly byte[] Id;
    internal readonly ulong Timestamp;
    internal readonly ulong LastXid;
}
