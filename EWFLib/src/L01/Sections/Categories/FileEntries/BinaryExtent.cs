/*
 * Immutable byte range given by offset and size, compared by value and able to tell whether
 * another range starts where it ends.
 */
namespace EWFLib.L01.Sections.Categories.FileEntries
{
    internal class BinaryExtent(long offset, long size)
    {
        public long Offset => __Offset;
        public long Size => __Size;

        private readonly long __Offset = offset;
        private readonly long __Size = size;

        /// <summary>
        /// Offset 100 with size 50 is continued by any extent at offset 150.
        /// </summary>
        public bool IsContinuedBy(BinaryExtent other)
        {
            return Offset + Size == other.Offset;
        }

        public override bool Equals(object? obj)
        {
            return obj is BinaryExtent extent
                && __Offset == extent.__Offset
                && __Size == extent.__Size;
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields Equals compares, so equal extents hash equally.
            return __Offset.GetHashCode() ^ __Size.GetHashCode();
        }
    }
}
