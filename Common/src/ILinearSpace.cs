namespace Common
{
    /// <summary>
    /// A space read at any byte position.
    /// </summary>
    public interface ILinearSpace
    {
        ulong Size { get; }

        void ReadData(ulong startPosition, uint bytesCount, Segment destination);

        /// <summary>
        /// The byte of the underlying device that holds <paramref name="position"/> of this space.
        /// </summary>
        long GetAbsoluteByte(long position);
    }
}
