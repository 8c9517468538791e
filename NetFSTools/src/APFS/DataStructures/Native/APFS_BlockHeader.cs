using System.Runtime.InteropServices;

namespace NetFSTools.APFS.DataStructures.Native;

/// <summary>
/// The 32-byte header every APFS object starts with: checksum, object id, transaction id, then a
/// 32-bit type whose low 16 bits are the APFS_BlockType and whose high 16 bits are storage flags.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct APFS_BlockHeader
{
    public readonly ulong Checksum;
    public readonly ulong Oid;
    public readonly ulong Xid;
    private readonly ushort Type;
    public readonly ushort TypeFlags;
    public readonly APFS_BlockSubtype Subtype;

    public APFS_BlockType HeaderType => (APFS_BlockType)Type;
}
