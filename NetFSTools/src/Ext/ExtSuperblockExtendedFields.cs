using System.Runtime.InteropServices;

namespace NetFSTools.Ext;

/// <summary>
/// These fields only apply from EXT2_DYNAMIC_REV. The good old revision uses the fixed first inode
/// 11 and an inode size of 128.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct ExtSuperblockExtendedFields
{
    public uint s_first_ino;     /* First non-reserved node */
    public ushort s_inode_size;   /* size of inode structure */
    public ushort s_block_group_nr;       /* block group # of this superblock */
    public uint s_feature_compat;        /* compatible feature set */
    public uint s_feature_incompat;      /* incompatible feature set */
    public uint s_feature_ro_compat;     /* readonly-compatible feature set */

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] s_uuid;     /* 128-bit uuid for volume */

    /// <summary>
    /// The name is a fixed 16 bytes. A name filling all 16 has no terminating zero, so trim at the
    /// first zero or at the end of the array.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] s_volume_name;   /* volume name */

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
    public byte[] s_last_mounted;  /* directory where last mounted */

    public uint s_algo_bitmap;   /* For compression */

    // Performance hints.  Directory preallocation should only happen if the EXT2_COMPAT_PREALLOC flag is on.
    public byte s_prealloc_blocks;        /* Nr of blocks to try to preallocate*/
    public byte s_prealloc_dir_blocks;    /* Nr to preallocate for dirs */
    public ushort s_reserved_gdt_blocks;  /* Per group table for online growth */

    // Journal support valid if EXT3_FEATURE_COMPAT_HAS_JOURNAL set.
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] s_journal_uuid;         /* uuid of journal superblock */

    public uint s_journal_inum;  /* inode number of journal file */
    public uint s_journal_dev;   /* device number of journal file */
    public uint s_last_orphan;   /* start of list of inodes to delete */

    /// <summary>
    /// Four 32-bit words form the 16-byte seed.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public uint[] s_hash_seed;    /* HTREE hash seed */

    public byte s_def_hash_version;       /* Default hash version to use */
    public byte s_jnl_backup_type;        /* Default type of journal backup */
    /// <summary>
    /// Only meaningful when the 64-bit incompat feature is set. Otherwise descriptors are 32 bytes.
    /// </summary>
    public ushort s_desc_size;    /* Group desc. size: INCOMPAT_64BIT */
    public uint s_default_mount_opts;    /* default EXT2_MOUNT_* flags used */
    public uint s_first_meta_bg;         /* First metablock block group (in-order) */
    public uint s_mkfs_time;     /* When the filesystem was created */

    /// <summary>
    /// The first 15 entries match the journal inode's 15-entry i_block array.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    public uint[] s_jnl_blocks;   /* Backup of the journal inode */
}
