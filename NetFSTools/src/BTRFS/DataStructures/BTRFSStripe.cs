using System.Runtime.InteropServices;

namespace NetFSTools.BTRFS.DataStructures;

/// <summary>
///     This structure gives information about the associated chunk’s stripe and
///     on which device it is, along with the logical start offset and device ID
///     used for mapping the stripe. All chunks are initially composed of
///     stripes, which are similar to simplified RAID 0 in that the blocks of a
///     single stripe are all in the same device (in other words, RAID 0 over
///     (chunk size / device size) devices).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
readonly struct BTRFSStripe
{
    /// <summary>
    ///     Device ID of the device holding this stripe. Supposed to match one of
    ///     the Device IDs in
    ///     <see cref = "BTRFSDev" />.
    /// </summary>
    public readonly ulong Devid;

    /// <summary>
    ///     Start offset of this stripe. Needed for
    ///     <see cref = "NetFSTools.BTRFS.BTRFSTreeItemType.Chunk" />
    ///     to find
    ///     <see cref = "NetFSTools.BTRFS.BTRFSTreeItemType.DeviceInfo" />
    /// </summary>
    public readonly ulong Offset;

    /// <summary>
    ///     Unique ID of the device holding this stripe.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0x10)]
    public readonly byte[] DevUUID;

    /// <summary>
    /// The bytes one stripe takes on disk: 8 for Devid, 8 for Offset and 16 for DevUUID, so 8 + 8 +
    /// 16 = 32. Keep this in step with the fields.
    /// </summary>
    public const int SIZE = 32;
}
