using System;

namespace NetFSTools.NTFS;

/// <summary>
/// File attribute flags of a $FILE_NAME attribute. The readers reverse the byte order of the
/// 32-bit field before the cast, so each value here is the on-disk flag with its bytes reversed:
/// READONLY 0x00000001 on disk is 0x01000000 here. A directory's $FILE_NAME carries the
/// index-present flag 0x10000000, which reads as 0x00000010.
/// </summary>
[Flags]
public enum FILE_ATTR_FLAGS : uint
{
    FILE_ATTR_READONLY    = 0x01000000,
    FILE_ATTR_HIDDEN      = 0x02000000,
    FILE_ATTR_SYSTEM      = 0x04000000,
    FILE_ATTR_ARCHIVE     = 0x20000000,
    FILE_ATTR_TEMPORARY   = 0x00010000,
    FILE_ATTR_DIRECTORY   = 0x00000010,
    /// <summary>
    /// ntfs-3g marks files hidden on Linux (hide_dot_files) with the same hidden bit.
    /// </summary>
    FILE_ATTR_UNIX_HIDDEN = FILE_ATTR_HIDDEN
}
