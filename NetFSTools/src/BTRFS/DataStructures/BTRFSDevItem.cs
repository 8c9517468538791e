using System.Runtime.InteropServices;

namespace NetFSTools.BTRFS.DataStructures;

/// <summary>
/// Packs to 24 + 12 + 24 + 4 + 2 + 16 + 16 = 98 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public readonly struct BTRFSDevItem
{
    public readonly ulong Devid;         // Device ID

    public readonly ulong TotalBytes;    // Total disk space
    public readonly ulong BytesUsed;     // Used space

    public readonly uint IOAlign;       // Block alignment
    public readonly uint IOWidth;       // Stripe width
    public readonly uint SectorSize;    // Sector size

    public readonly ulong Type;          // BTRFS_BLOCK_GROUP_DATA | METADATA | etc.
    public readonly ulong Generation;    // Generation

    public readonly ulong StartOffset;   // Physical start offset

    public readonly uint DevGroup;      // Group (for groups)
    /// <summary>
    /// These one-byte hints place UUID at offset 66, which is unaligned and only works because of
    /// Pack = 1.
    /// </summary>
    public readonly byte SeekSpeed;     // Hint for speed
    public readonly byte Bandwidth;     // Hint for throughput

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    // Should be `BTRFS_UUID_SIZE`,
    // but because it's declared as an attribute, it must be a statically known value
    public readonly byte[] UUID;       // Device UUID

    /// <summary>
    /// FSID follows UUID directly at offset 82 and ends the struct at 98.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    // Should be `BTRFS_FSID_SIZE`
    public readonly byte[] FSID;       // Filesystem UUID that this device belongs to
}
