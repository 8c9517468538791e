namespace Common.Logical
{
    /// <summary>
    /// A target whose writes are laid out in blocks of AlignmentInBytes; AlignmentOverflowInBytes
    /// tells how far its end is past the last block boundary.
    /// </summary>
    public interface IWithAlignment
    {
        int AlignmentInBytes { get; }

        int AlignmentOverflowInBytes();
    }
}
