namespace NetFSTools.BTRFS;

/*
Constants originally defined in the official Linux kernel:
https://github.com/torvalds/linux/blob/master/fs/btrfs/btrfs_tree.h
https://github.com/torvalds/linux/blob/master/fs/btrfs/ctree.h
 */

public static class BTRFSConstants
{
    /// <summary>
    /// The struct array attributes need literal sizes, so the literals there must stay equal to
    /// these.
    /// </summary>
    internal const int BTRFS_CSUM_SIZE                      = 32;
    internal const int BTRFS_FSID_SIZE                      = 16;
    internal const int BTRFS_UUID_SIZE                      = 16;
    internal const int BTRFS_LABEL_SIZE                     = 256;
    internal const int BTRFS_SYS_CHUNK_ARRAY_SIZE           = 2048;
    internal const int BTRFS_NUM_BACKUP_ROOTS               = 4;
    internal const ulong BTRFS_MAGIC                        = 0x4D5F53665248425FUL;  // "_BHRfS_M"

    // Fixed offset for primary superblock
    public const int BTRFS_SUPERBLOCK_OFFSET                = 0x80;

    // Size of on-disk superblock
    internal const int BTRFS_SUPERBLOCK_SIZE_IN_BYTES       = 4096;

    // Sizes of on-disk structures: struct btrfs_disk_key, struct btrfs_item, struct btrfs_header
    internal const int BTRFS_KEY_SIZE                       = 17;
    internal const int BTRFS_ITEM_SIZE                      = 25;
    internal const int BTRFS_HEADER_SIZE                    = 101;

    // Known object IDs
    internal const byte BTRFS_CHUNK_ITEM_KEY                = 0xE4;  // 228 decimal
    /// <summary>
    /// The same value as BTRFS_DEV_ITEMS_OBJECTID, so these two ids cannot be told apart by value
    /// alone.
    /// </summary>
    internal const ulong BTRFS_ROOT_TREE_OBJECTID            = 1;      // Root tree
    internal const ulong BTRFS_ROOT_TREE_DIR_OBJECTID        = 6;      // Directory in root tree
    internal const ulong BTRFS_FIRST_CHUNK_TREE_OBJECTID     = 0x100;  // 256, used in sys_chunk_array
    internal const ulong BTRFS_CHUNK_TREE_OBJECTID           = 3;      // Chunk tree
    internal const ulong BTRFS_CSUM_TREE_OBJECTID            = 7;      // Checksum tree
    /// <summary>
    /// Shares the value 1 with the root tree id. Only the tree being read separates the two.
    /// </summary>
    internal const ulong BTRFS_DEV_ITEMS_OBJECTID            = 1;      // Device items

    /// <summary>
    /// Key type codes are single bytes, unlike the 64-bit object ids above.
    /// </summary>
    internal const byte BTRFS_DEV_ITEM_KEY                   = 0xD8;
    internal const byte BTRFS_ROOT_ITEM_KEY                  = 0x84;
    internal const byte BTRFS_DIR_ITEM_KEY                   = 0x54;
    internal const byte BTRFS_DIR_INDEX_KEY                  = 0x60;
    internal const byte BTRFS_INODE_ITEM_KEY                 = 0x01;
    internal const byte BTRFS_EXTENT_DATA_KEY                = 0x6C;
    /// <summary>
    /// Tree levels stay below this value, so a level of 8 or more is out of range.
    /// </summary>
    internal const int BTRFS_MAX_LEVEL                       = 8;

    // File type flags (used in dir_item->type)
    internal const byte BTRFS_FT_DIR                         = 2;

    // File extent types (used in btrfs_file_extent_item->type)
    internal const uint BTRFS_FILE_EXTENT_INLINE             = 0;
    /// <summary>
    /// INLINE, REG and PREALLOC are 0, 1 and 2. No higher extent type is listed.
    /// </summary>
    internal const uint BTRFS_FILE_EXTENT_REG                = 1;
    internal const uint BTRFS_FILE_EXTENT_PREALLOC            = 2;

    // Compression flags (used in btrfs_file_extent_item->compression)
    internal const byte BTRFS_COMPRESS_ZLIB                  = 1;
    /// <summary>
    /// 0 has no constant here; in the kernel, 0 means no compression.
    /// </summary>
    internal const byte BTRFS_COMPRESS_LZO                   = 2;
    internal const byte BTRFS_COMPRESS_ZSTD                  = 3;
}
