/*
 * Byte file-type codes in declaration order: UNKNOWN is 0, DIRECTORY 2 and SYMLINK 7.
 */
namespace NetFSTools.XFS
{
    public enum XFSFileType : byte
    {
        UNKNOWN,
        REGULAR_FILE,
        DIRECTORY,
        CHARACTER_SPECIAL_DEVICE,
        BLOCK_SPECIAL_DEVICE,
        FIFO,
        SOCKET,
        SYMLINK
    }
}
