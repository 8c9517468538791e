/*
 * Attribute header flags. The compression mask 0x00FF also covers the compressed bit 0x0001.
 */
using System;

namespace NetFSTools.NTFS;

[Flags]
public enum ATTR_FLAGS
{
    ATTR_IS_COMPRESSED          = 0x0001,
    ATTR_COMPRESSION_MASK       = 0x00FF,
    ATTR_IS_ENCRYPTED           = 0x4000,
    ATTR_IS_SPARSE              = 0x8000
}
