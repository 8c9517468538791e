using System.Runtime.InteropServices;

namespace NetFSTools.BTRFS.DataStructures;

/// <summary>
/// Pack = 1 keeps every listed offset exact. Reserved spans 4 × 8 = 32 bytes, from 0x50 to 0x70.
/// Each BTRFSTimeSpec takes 12 bytes, so Otime ends at 148 + 12 = 160, which is where BTRFSRootItem
/// places Generation after its embedded inode.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal readonly struct BTRFSInodeItem
{
    // https://elixir.bootlin.com/linux/latest/source/fs/btrfs/btrfs_tree.h#L730
    // offset: 0
    public readonly ulong Generation;   // transid that created this inode

    // offset: 8
    public readonly ulong Transid;      // transid when this inode was last modified

    // offset: 16   (0x10)
    public readonly ulong Size;         // bytes used; for dirs, sum of dir index key lens

    // offset: 24   (0x18)
    public readonly ulong Nbytes;       // on-disk bytes used (includes inline+extents+indirect)

    // offset: 32   (0x20)
    public readonly ulong BlockGroup;   // block accounting group (unused?)

    // offset: 40   (0x28)
    public readonly uint Nlink;        // hard/soft link count

    // offset: 44   (0x2C)
    public readonly uint Uid;          // owner user id
   
    // offset: 48   (0x30)
    public readonly uint Gid;          // owner group id
    
    // offset: 52   (0x34)
    public readonly uint Mode;         // file mode bits

    // offset: 56   (0x38)
    public readonly ulong Rdev;         // device numbers (for mknod)

    // offset: 64   (0x40)
    public readonly ulong Flags;       // inode flags/attributes

    // offset: 72   (0x48)
    public readonly ulong Sequence;    // mtime increase protection

    // offset: 80   (0x50)
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public readonly ulong[] Reserved;  // for future use

    // Times:
    // offset: 112  (0x70)
    public readonly BTRFSTimeSpec Atime;   // last access time

    // offset: 124  (0x7C)
    public readonly BTRFSTimeSpec Ctime;   // metadata change time

    // offset: 136  (0x88)
    public readonly BTRFSTimeSpec Mtime;   // last data modification

    // offset: 148 (0x94)
    public readonly BTRFSTimeSpec Otime;   // creation time
}
