using System.Runtime.InteropServices;

namespace NetFSTools.BTRFS.DataStructures;

/// <summary>
/// Pack = 1 places each field straight after the one before it. Every offset noted below therefore
/// depends on the sizes of BTRFSInodeItem (160 bytes), BTRFSKey and BTRFSTimeSpec, and resizing any
/// of them shifts all later fields. The array fields are null in a default instance.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal readonly struct BTRFSRootItem
{
    // offset: 0x00
    public readonly BTRFSInodeItem Inode;            // BTRFSInodeItem inside

    // offset: 0xA0 (160)
    public readonly ulong Generation;              // transaction ID that created this tree

    // offset: 0xA8 (168)
    public readonly ulong RootDirid;               // object ID of root directory (e.g., 256 for files)

    // offset: 0xB0 (176)
    public readonly ulong Bytenr;                  // block address of tree root (logical)

    // offset: 0xB8 (184)
    public readonly ulong ByteLimit;               // soft limit on tree size

    // offset: 0xC0 (192)
    public readonly ulong BytesUsed;               // total bytes used in this tree

    // offset: 0xC8 (200)
    public readonly ulong LastSnapshot;           // generation at which last snapshot taken

    // offset: 0xD0 (208)
    public readonly ulong Flags;                   // flags (e.g., read-only, reloc, etc.)

    // offset: 0xD8 (216)
    public readonly uint Refs;                    // reference count (used for snapshots)

    // offset: 0xDC (220)
    public readonly BTRFSKey DropProgress;          // current key for dropping subtree (used during snapshot deletion)

    // offset: 0xE8 (232)
    public readonly byte DropLevel;                // current level for dropping subtree

    // offset: 0xE9 (233)
    public readonly byte Level;                     // B-tree level (0 = leaf)

    // offset: 0xEA (234)
    public readonly ulong GenerationV2;            // legacy compatibility

    // NOTE: these offset refer to total positions starting from the `Inode` field
    
    // offset: 0xF2 (242)
    
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    // Should be `BTRFS_UUID_SIZE`
    public readonly byte[] UUID;                   // UUID of this subvolume

    // offset: 0x102 (258)
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    // Should be `BTRFS_UUID_SIZE`
    public readonly byte[] ParentUUID;             // UUID of parent (if snapshot)

    // offset: 0x112 (274)
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    // Should be `BTRFS_UUID_SIZE`
    public readonly byte[] ReceivedUUID;           // UUID from send/receive (used for backup restore)

    // offset: 0x122 (290)
    public readonly ulong CTransId;                // transid that snapshot was created in

    // offset: 0x12A (298)
    public readonly ulong OTransId;                // transid when root was first created

    // offset: 0x132 (306)
    public readonly ulong STransId;                // transid when root was sent (0 if never sent)

    // offset: 0x13A (314)
    public readonly ulong RTransId;                // transid where received subvolume was found

    // offset: 0x142 (322)
    public readonly BTRFSTimeSpec Ctime;        // packed time for ctransid

    /// <summary>
    /// Otime, Stime and Rtime follow Ctime back to back, each one BTRFSTimeSpec long.
    /// </summary>
    public readonly BTRFSTimeSpec Otime;        // packed time for otransid

    public readonly BTRFSTimeSpec Stime;        // packed time for stransid

    public readonly BTRFSTimeSpec Rtime;        // packed time for rtransid

    /// <summary>
    /// 8 × 8 = 64 bytes after Rtime, so marshalling reads those bytes as well.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public readonly ulong[] Reserved;              // reserved for future use
}
