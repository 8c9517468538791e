/*
 * Bitmap view: Size, plus ReadData, which copies byteCount bytes starting at startPos into
 * destination.
 */
using Common;

namespace NetFSTools;

public interface IFileSystemBitmap
{
    void ReadData(ulong startPos, uint byteCount, Segment destination);
    ulong Size { get; }
}
