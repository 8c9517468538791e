/*
 * Presents one parsed APFS inode as a directory listing entry, deriving type flags and timestamps
 * from the raw inode record on each property read.
 */
namespace NetFSTools.APFS;

using NetFSTools.APFS.DataStructures;

public class ApfsFileNameInfo : IFileNameInfo
{
    internal ApfsInode ApfsInode;

    internal ApfsFileNameInfo(ApfsInode inode)
    {
        FileName = inode.Name;
        // Descriptor holds the inode number boxed as a ulong, which the volume's descriptor
        // methods cast back.
        Descriptor = inode.Inode;
        Inode = inode.Inode;
        ApfsInode = inode;
    }

    public object Descriptor { get; }

    public ulong Inode { get; }
    /// <summary>
    /// Inode timestamps are in nanoseconds; dividing by 1000000000 keeps only whole seconds.
    /// </summary>
    public DateTime AccessTime => Common.Helper.FromUnixTime(ApfsInode.InodeStruct.Atime / 1000000000);
    public FileAttributes Attributes => 0;
    public DateTime CreateTime => Common.Helper.FromUnixTime(ApfsInode.InodeStruct.CTime / 1000000000);
    public string FileName { get; }
    public bool IsAlias => false;
    /// <summary>
    /// The 0xF000 mask isolates the POSIX file type bits of the mode; 0xA000 marks a symbolic link.
    /// </summary>
    public bool IsLink => (ApfsInode.InodeStruct.Mode & 0xF000) == 0xA000;
    public bool IsBlockDevice => (ApfsInode.InodeStruct.Mode & 0xF000) == 0x6000;
    public bool IsCharacterDevice => (ApfsInode.InodeStruct.Mode & 0xF000) == 0x2000;
    public bool IsRegularFile => (ApfsInode.InodeStruct.Mode & 0xF000) == 0x8000;

    public bool IsDirectory => !IsRegularFile && !IsBlockDevice && !IsCharacterDevice && !IsSocket &&
                               (ApfsInode.InodeStruct.Mode & 0xF000) == 0x4000;

    public bool IsSocket => (ApfsInode.InodeStruct.Mode & 0xF000) == 0xC000;
    public DateTime ModifyTime => Common.Helper.FromUnixTime(ApfsInode.InodeStruct.MTime / 1000000000);
    public ulong FileSize => ApfsInode.SizeOnDisk;
}
