/*
 * NTFS file name namespaces; 0x03 combines the WIN32 and DOS values.
 */
namespace NetFSTools.NTFS;

public enum FILE_NAME_TYPE_FLAGS
{
    FILE_NAME_POSIX         = 0x00,
    FILE_NAME_WIN32         = 0x01,
    FILE_NAME_DOS           = 0x02,
    FILE_NAME_WIN32_AND_DOS = 0x03
}
