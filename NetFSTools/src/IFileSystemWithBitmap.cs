/*
 * A file system that also exposes an IFileSystemBitmap.
 */
namespace NetFSTools;

public interface IFileSystemWithBitmap : IFileSystem
{
    IFileSystemBitmap Bitmap { get; }
}
