using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.BTRFS.DataStructures;

/// <summary>
/// struct btrfs_file_extent_item. An inline extent keeps only the first 21 bytes, with its data
/// right after them; the disk fields follow for regular and preallocated extents.
/// </summary>
internal readonly struct BTRFSFileExtentItem
{
    public readonly ulong Generation;
    public readonly ulong RamBytes;
    public readonly byte Compression;
    public readonly byte Encryption;
    public readonly ushort OtherEncoding;
    public readonly byte Type;
    public readonly ulong DiskBytenr;
    public readonly ulong DiskNumBytes;
    public readonly ulong Offset;
    public readonly ulong NumBytes;

    public BTRFSFileExtentItem(Segment data)
    {
        Generation = (ulong)Marshal.ReadInt64(data.Data);
        RamBytes = (ulong)Marshal.ReadInt64(data.Data + 8);
        Compression = Marshal.ReadByte(data.Data + 16);
        Encryption = Marshal.ReadByte(data.Data + 17);
        OtherEncoding = (ushort)Marshal.ReadInt16(data.Data + 18);
        Type = Marshal.ReadByte(data.Data + 20);
        if (Type == BTRFSConstants.BTRFS_FILE_EXTENT_INLINE)
            return;
        DiskBytenr = (ulong)Marshal.ReadInt64(data.Data + 21);
        DiskNumBytes = (ulong)Marshal.ReadInt64(data.Data + 29);
        Offset = (ulong)Marshal.ReadInt64(data.Data + 37);
        NumBytes = (ulong)Marshal.ReadInt64(data.Data + 45);
    }
}
