/*
 * Holds the compression level AFF4 images use by default.
 */
namespace Aff4
{
    public static class Aff4Helper
    {
        public static readonly Aff4CompressionLevel DEFAULT_COMPRESSION = Aff4CompressionLevel.SNAPPY;
    }
}
