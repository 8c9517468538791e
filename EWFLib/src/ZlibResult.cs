/*
 * Mirrors zlib's integer return codes: zero and positive values report status, negative values
 * report errors.
 */
namespace EWFLib
{
    public enum ZlibResult : int
    {
        Z_OK = 0,
        Z_STREAM_END = 1,
        Z_NEED_DICT = 2,
        Z_ERRNO = (-1),
        Z_STREAM_ERROR = (-2),
        Z_DATA_ERROR = (-3),
        Z_MEM_ERROR = (-4),
        Z_BUF_ERROR = (-5),
        Z_VERSION_ERROR = (-6)
    }
}
