/*
 * Single-bit flags of an attribute definition entry. Each is tested by ANDing with the flags value
 * from ATTR_DEF.
 */
namespace NetFSTools.NTFS;

public enum ATTR_DEF_FLAGS
{
    ATTR_DEF_INDEXABLE          = 0x00000002,
    ATTR_DEF_MULTIPLE           = 0x00000004,
    ATTR_DEF_NOT_ZERO           = 0x00000008,
    ATTR_DEF_INDEXED_UNIQUE     = 0x00000010,
    ATTR_DEF_NAMED_UNIQUE       = 0x00000020,
    ATTR_DEF_RESIDENT           = 0x00000040,
    ATTR_DEF_ALWAYS_LOG         = 0x00000080
}
