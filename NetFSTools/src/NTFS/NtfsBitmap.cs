using Common;

namespace NetFSTools.NTFS
{
    /// <summary>
    /// The volume cluster bitmap: the default data stream of $Bitmap (MFT record 6), one bit per
    /// cluster, set when the cluster is in use.
    /// </summary>
    public class NtfsBitmap : IFileSystemBitmap
    {
        private const ulong BITMAP_MFT_REF = 6;

        private readonly ILinearSpace __BitmapSpace;

        public NtfsBitmap(NtfsFileSystem fileSystem)
        {
            NtfsFile bitmapFile = new NtfsFile();
            bitmapFile.Initialize(fileSystem.MFT.ReadMftEntry(BITMAP_MFT_REF), fileSystem.Space, fileSystem.MFT);
            __BitmapSpace = bitmapFile.GetDefaultDataStreamSpace(fileSystem.Space);
        }

        public void ReadData(ulong startPos, uint byteCount, Segment destination)
        {
            __BitmapSpace.ReadData(startPos, byteCount, destination);
        }

        public ulong Size => __BitmapSpace.Size;
    }
}
