/*
 * Presents an XFS inode under a given name as file metadata. Times, size, and the directory and
 * symlink flags are read live from the inode header each time. The object acts as its own
 * descriptor for the filesystem's lookups.
 */
using System;
using Common;
using NetFSTools.XFS.INode;

namespace NetFSTools.XFS.FileSystem
{
    public class XFSFileNameInfo : IFileNameInfo, IFileAttributes
    {
        public XFSInode Inode { get; }

        /// <summary>
        /// Only whole seconds are used; FromUnixTimeSeconds gives a zero offset, and .DateTime
        /// returns that value with Unspecified kind.
        /// </summary>
        public DateTime CreateTime => DateTimeOffset.FromUnixTimeSeconds(Inode.Header.CTime.Seconds).DateTime;

        public DateTime AccessTime =>
            DateTimeOffset.FromUnixTimeSeconds(Inode.Header.ATime.Seconds).DateTime;

        public DateTime ModifyTime =>
            DateTimeOffset.FromUnixTimeSeconds(Inode.Header.MTime.Seconds).DateTime;

        /// <summary>
        /// Symlinks map to SymbolicLink, and every other entry type maps to no attributes.
        /// </summary>
        public FileAttributes Attributes => Inode.Header.EntryType == XFSFileType.SYMLINK
            ? FileAttributes.SymbolicLink
            : (FileAttributes)0;

        public string FileName { get; }

        public bool IsAlias => false;

        public bool IsDirectory => Inode.Header.EntryType == XFSFileType.DIRECTORY;

        public ulong FileSize => (ulong)Inode.Header.Size;

        public object Descriptor => this;

        public XFSFileNameInfo(string filename, XFSInode inode)
        {
            FileName = filename;
            Inode = inode;
        }
    }
}
