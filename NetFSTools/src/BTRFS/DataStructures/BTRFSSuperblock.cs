using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.BTRFS.DataStructures;

/// <summary>
/// struct btrfs_super_block up to its sys_chunk_array (0xB2B bytes); the backup roots and padding
/// after it are not read. It lies 64 KiB into the volume.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public class BTRFSSuperblock
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    // Should be `BTRFS_CSUM_SIZE`
    public readonly byte[] Csum;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    // Should be `BTRFS_FSID_SIZE`
    public readonly byte[] Fsid;

    // offset: 0x30
    public readonly ulong Bytenr;             // physical address of this block
    public readonly ulong Flags;
    public readonly ulong Magic;              // BTRFS_MAGIC
    public readonly ulong Generation;

    // offset: 0x50
    public readonly ulong Root;               // logical address of the root tree root
    public readonly ulong ChunkRoot;          // logical address of the chunk tree root
    public readonly ulong LogRoot;
    public readonly ulong LogRootTransid;

    // offset: 0x70
    public readonly ulong TotalBytes;
    public readonly ulong BytesUsed;
    public readonly ulong RootDirObjectid;
    public readonly ulong NumDevices;

    // offset: 0x90
    public readonly uint SectorSize;
    public readonly uint NodeSize;
    public readonly uint LeafSize;            // unused, equal to NodeSize
    public readonly uint StripeSize;
    public readonly uint SysChunkArraySize;

    // offset: 0xA4
    public readonly ulong ChunkRootGeneration;
    public readonly ulong CompatFlags;
    public readonly ulong CompatRoFlags;
    public readonly ulong IncompatFlags;
    public readonly ushort CsumType;
    public readonly byte RootLevel;
    public readonly byte ChunkRootLevel;
    public readonly byte LogRootLevel;

    // offset: 0xC9
    public readonly BTRFSDevItem DevItem;

    // offset: 0x12B
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
    // Should be `BTRFS_LABEL_SIZE`
    private readonly byte[] __Label;

    // offset: 0x22B
    public readonly ulong CacheGeneration;
    public readonly ulong UuidTreeGeneration;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public readonly byte[] MetadataUuid;

    public readonly ulong NrGlobalRoots;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 27)]
    public readonly ulong[] Reserved;

    // offset: 0x32B
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2048)]
    // Should be `BTRFS_SYS_CHUNK_ARRAY_SIZE`
    public readonly byte[] SysChunkArray;     // keys and chunk items of the system chunks

    /// <summary>
    /// The label up to its first zero byte.
    /// </summary>
    public string Label
    {
        get
        {
            int length = Array.IndexOf(__Label, (byte)0);
            return System.Text.Encoding.UTF8.GetString(__Label, 0, length < 0 ? __Label.Length : length);
        }
    }

    /// <summary>
    /// The size of the file system in 512-byte sectors.
    /// </summary>
    public ulong SectorCount => TotalBytes / 512;

    public static bool IsBTRFSSuperBlock(Segment data)
    {
        return data.Size >= 0x48 && (ulong)Marshal.ReadInt64(data.Data + 0x40) == BTRFSConstants.BTRFS_MAGIC;
    }

    /// <summary>
    /// The superblock that <paramref name="data"/> starts with, or null if the magic is not there.
    /// The partition finder passes only its first sector: what the data lacks reads as zeros.
    /// </summary>
    public static BTRFSSuperblock? Create(Segment data)
    {
        if (!IsBTRFSSuperBlock(data))
            return null;
        using var whole = new Segment(BTRFSConstants.BTRFS_SUPERBLOCK_SIZE_IN_BYTES);
        whole.FillFrom(data, 0, 0, Math.Min(data.Size, whole.Size));
        return Marshal.PtrToStructure<BTRFSSuperblock>(whole.Data);
    }
}
