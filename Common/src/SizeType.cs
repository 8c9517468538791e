/*
 * Units for expressing data sizes, from single bytes up to gigabytes.
 */
namespace Common
{
    public enum SizeType
    {
        Bytes = 0,
        KBytes = 1,
        MBytes = 2,
        GBytes = 3,
    }
}
