/*
 * Common shape of a directory entry: name, type, inode number and a size in bytes that is set only
 * at init.
 */
namespace NetFSTools.XFS.INode.Directory
{
    public interface IXFSEntryDescriptor
    {
        string Name { get; set; }
        XFSFileType EntryType { get; set; }
        ulong InodeNumber { get; set; }
        ulong EntrySizeInBytes { get; init; }
    }
}
