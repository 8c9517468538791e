/*
 * Numeric constants for the ext2/3/4 on-disk format: superblock magic, state and error-behaviour
 * codes, creator OS codes, revision defaults, feature bit masks with derived supported and
 * unsupported masks, group descriptor sizes, inode mode bits and the extent flag. Callers compare
 * or mask raw on-disk fields against them.
 */
namespace NetFSTools.Ext;

public static class ExtConstants
{
    public const ushort EXT2_SUPER_MAGIC          = 0xEF53; /* used for ext2_super_block s_magic (__le) */
    public const ushort EXT2_VALID_FS             = 1;      /* Unmounted cleanly */
    public const ushort EXT2_ERROR_FS             = 2;      /* Errors detected */
    public const ushort EXT2_ERRORS_CONTINUE      = 1;      /* Continue execution */
    public const ushort EXT2_ERRORS_RO            = 2;      /* Remount fs read-only */
    public const ushort EXT2_ERRORS_PANIC         = 3;      /* Panic */
    public const uint EXT2_OS_LINUX               = 0;      /* Linux */
    public const uint EXT2_OS_HURD                = 1;      /* GNU HURD */
    public const uint EXT2_OS_MASIX               = 2;      /* Masix */
    public const uint EXT2_OS_FREEBSD             = 3;      /* FreeBSD */
    public const uint EXT2_OS_LITES               = 4;      /* Lites */
    public const uint EXT2_GOOD_OLD_REV           = 0;      /* The good old (original) format */

    public const uint EXT2_DYNAMIC_REV            = 1;      /* V2 format w/ dynamic inode sizes */
    public const ushort EXT2_DEF_RESUID           = 0;
    public const ushort EXT2_DEF_RESGID           = 0;
    /// <summary>
    /// A revision 0 filesystem fixes the first usable inode at 11 and the inode size at 128 bytes.
    /// The dynamic revision reads s_first_ino and s_inode_size instead.
    /// </summary>
    public const uint EXT2_GOOD_OLD_FIRST_INO     = 11;

    public const ushort EXT2_GOOD_OLD_INODE_SIZE            = 128;

    /// <summary>
    /// The compatible, incompatible and read-only-compatible features are separate 32-bit words, so
    /// the same value, such as 0x0001, means a different feature in each group.
    /// </summary>
    public const uint EXT2_FEATURE_COMPAT_DIR_PREALLOC      = 0x0001;
    public const uint EXT2_FEATURE_COMPAT_IMAGIC_INODES     = 0x0002;
    public const uint EXT3_FEATURE_COMPAT_HAS_JOURNAL       = 0x0004;
    public const uint EXT2_FEATURE_COMPAT_EXT_ATTR          = 0x0008;
    public const uint EXT2_FEATURE_COMPAT_RESIZE_INO        = 0x0010;
    public const uint EXT2_FEATURE_COMPAT_DIR_INDEX         = 0x0020;

    public const uint EXT2_FEATURE_INCOMPAT_COMPRESSION     = 0x0001;
    public const uint EXT2_FEATURE_INCOMPAT_FILETYPE        = 0x0002;
    public const uint EXT3_FEATURE_INCOMPAT_RECOVER         = 0x0004;   /* Needs recovery */
    public const uint EXT3_FEATURE_INCOMPAT_JOURNAL_DEV     = 0x0008;   /* Journal device */
    public const uint EXT2_FEATURE_INCOMPAT_META_BG         = 0x0010;
    public const uint EXT4_FEATURE_INCOMPAT_64_BIT          = 0x0080;
    public const uint EXT4_FEATURE_INCOMPAT_FLEX_BG         = 0x0200;

    /// <summary>
    /// The supported set is 0x0002 | 0x0004 | 0x0010 = 0x0016, so the 64-bit and flex_bg bits fall
    /// outside it. Its complement 0xFFFFFFE9 exposes anything else: 0x0082 &amp; 0xFFFFFFE9 =
    /// 0x0080.
    /// </summary>
    public const uint EXT3_FEATURE_INCOMPAT_SUPPORTED       = EXT2_FEATURE_INCOMPAT_FILETYPE | EXT3_FEATURE_INCOMPAT_RECOVER | EXT2_FEATURE_INCOMPAT_META_BG;
    public const uint EXT3_FEATURE_INCOMPAT_UNSUPPORTED     = ~EXT3_FEATURE_INCOMPAT_SUPPORTED;

    public const uint EXT2_FEATURE_RO_COMPAT_SPARSE_SUPER   = 0x0001;
    public const uint EXT2_FEATURE_RO_COMPAT_LARGE_FILE     = 0x0002;
    public const uint EXT2_FEATURE_RO_COMPAT_BTREE_DIR      = 0x0004;

    /// <summary>
    /// The supported set is 0x0007, and its complement 0xFFFFFFF8 keeps any higher
    /// read-only-compatible bit after masking.
    /// </summary>
    public const uint EXT3_FEATURE_RO_COMPAT_SUPPORTED      = EXT2_FEATURE_RO_COMPAT_SPARSE_SUPER | EXT2_FEATURE_RO_COMPAT_LARGE_FILE | EXT2_FEATURE_RO_COMPAT_BTREE_DIR;
    public const uint EXT3_FEATURE_RO_COMPAT_UNSUPPORTED    = ~EXT3_FEATURE_RO_COMPAT_SUPPORTED;

    /// <summary>
    /// The 64-byte size goes with the 64-bit incompatible feature (0x0080); otherwise descriptors
    /// are 32 bytes.
    /// </summary>
    public const ushort EXT_GROUP_DESCRIPTOR_SIZE           = 32;
    public const ushort EXT_64_BIT_GROUP_DESCRIPTOR_SIZE    = 64;

    /// <summary>
    /// Type values overlap: 0xC000 contains both the 0x8000 and 0x4000 bits. Match a type by
    /// masking the mode with 0xF000 and comparing for equality, not by a single bit test.
    /// </summary>
    public const ushort EXT2_S_IFSOCK  = 0xC000;  /* socket */
    public const ushort EXT2_S_IFLINK  = 0xA000;  /* symbolic link */
    public const ushort EXT2_S_IFREG   = 0x8000;  /* regular file */
    public const ushort EXT2_S_IFBLK   = 0x6000;  /* block device */
    public const ushort EXT2_S_IFDIR   = 0x4000;  /* directory */
    public const ushort EXT2_S_IFCHR   = 0x2000;  /* character device */
    public const ushort EXT2_S_IFIFO   = 0x1000;  /* fifo */
    /// <summary>
    /// The low twelve bits are independent flags. For example, 0x81A4 is a regular file (0x8000)
    /// with 0x1A4 set: user read/write, group read and others read.
    /// </summary>
    public const ushort EXT2_S_ISUID   = 0x0800;  /* SUID */
    public const ushort EXT2_S_ISGID   = 0x0400;  /* SGID */
    public const ushort EXT2_S_ISVTX   = 0x0200;  /* sticky bit */
    public const ushort EXT2_S_IRUSR   = 0x0100;  /* user read */
    public const ushort EXT2_S_IWUSR   = 0x0080;  /* user write */
    public const ushort EXT2_S_IXUSR   = 0x0040;  /* user execute */
    public const ushort EXT2_S_IRGRP   = 0x0020;  /* group read */
    public const ushort EXT2_S_IWGRP   = 0x0010;  /* group write */
    public const ushort EXT2_S_IXGRP   = 0x0008;  /* group execute */
    public const ushort EXT2_S_IROTH   = 0x0004;  /* others read */
    public const ushort EXT2_S_IWOTH   = 0x0002;  /* others write */
    public const ushort EXT2_S_IXOTH   = 0x0001;  /* others execute */

    /// <summary>
    /// This flag is tested against i_flags, not i_mode. When it is set, i_block holds an extent
    /// header followed by extents instead of block pointers.
    /// </summary>
    public const uint EXT2_EXTENTS_FL                       = 0x00080000;       /* Inode uses extents */
}
