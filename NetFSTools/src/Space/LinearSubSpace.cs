using Common;


namespace NetFSTools.Space;

/// <summary>
/// Linear subspace class.
/// It can access data inside base linear space in some data interval.
/// </summary>
public class LinearSubSpace : ILinearSpace
{
    private ILinearSpace __Space;
    private ulong __Offset;
    private ulong __Size;

    /// <summary>
    /// Offset and size are in bytes of the base space, and the range must fit inside it. Otherwise
    /// construction throws.
    /// </summary>
    public LinearSubSpace(ILinearSpace space, ulong offset, ulong size)
    {
        __Space = space;
        __Offset = offset;
        __Size = size;

        if (__Offset + __Size > space.Size)
            throw new SpaceException(string.Format("Subspace [{0}:{1}) is invalid in space: [{2}:{3})", offset, size, 0,__Space.Size));
    }
    /// <summary>
    /// Read data from space absolute position. Not cached.
    /// </summary>
    /// <param name="startPos">Absolute position to read from.</param>
    /// <param name="byteCount">Count of bytes to read.</param>
    /// <param name="destination">Destination buffer.</param>
    public void ReadData(ulong startPos, uint byteCount, Segment destination)
    {
        // Parameters are checked against this subspace's own Size, so a read cannot reach past the
        // subspace into the base space.
        SpaceException.AssertParameters(this, startPos, byteCount, destination);

        // A relative position becomes a base position by adding the subspace offset.
        __Space.ReadData(startPos + __Offset, byteCount, destination);
    }
    /// <summary>
    /// Returns absolute position in target space.
    /// </summary>
    /// <param name="relativeByte">Get absolute byte for relative byte.</param>
    public long GetAbsoluteByte(long relativeByte) => __Space.GetAbsoluteByte(relativeByte + (long)__Offset);

    /// <summary>
    /// Size of the subspace.
    /// </summary>
    public ulong Size => __Size;
}
