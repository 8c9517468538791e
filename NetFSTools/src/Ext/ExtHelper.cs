namespace NetFSTools.Ext;

/// <summary>
/// Sizes and values the Ext readers and the checker share.
/// </summary>
public static class ExtHelper
{
    public const int SIZEOF_U8 = 1;
    public const int SIZEOF_U16 = 2;
    public const int SIZEOF_U32 = 4;

    public const int SECTOR_SIZE = 512;

    public const uint EXT_GOOD_OLD_REV = ExtConstants.EXT2_GOOD_OLD_REV;
    public const uint EXT_DYNAMIC_REV = ExtConstants.EXT2_DYNAMIC_REV;

    public const uint EXT_FEATURE_RO_COMPAT_SPARSE_SUPERBLOCK = ExtConstants.EXT2_FEATURE_RO_COMPAT_SPARSE_SUPER;
}
