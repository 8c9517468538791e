/*
 * Carries a file's name, size, times and identity, read once in the constructor from the
 * INODE_ITEM of the given inode in its root tree. Equality and hashing go through BTRFSDescriptor.
 * GetInode maps the entry back to an inode through its directory item or, without one, the root
 * directory.
 */
using NetFSTools.BTRFS.DataStructures;
using System;
using System.Runtime.InteropServices;

namespace NetFSTools.BTRFS
{
    internal class BTRFSFileNameInfo : IFileNameInfo, IFileAttributes
    {
        private readonly BTRFSDirItem? DirItem;
        /// <summary>
        /// Entries built without a directory item, such as the root directory, have an empty name.
        /// </summary>
        public string Name => DirItem?.Name ?? "";
        public bool IsAlias => false;
        public bool IsDirectory { get; }

        public object Descriptor => this;
        internal BTRFSDescriptor BTRFSDescriptor { get; }

        public DateTime AccessTime { get; }
        FileAttributes IFileAttributes.Attributes => 0;
        public DateTime CreateTime { get; }
        public string FileName => Name;
        public DateTime ModifyTime { get; }
        public ulong FileSize { get; }

        public BTRFSFileNameInfo(BTRFSInode inode, BTRFSDirItem? dirItem = null)
        {
            DirItem = dirItem;
            BTRFSDescriptor = new BTRFSDescriptor(inode.Ino, inode.Root.ObjectId);
            BTRFSPath path = BTRFSPath.Create();
            BTRFSKey key = new BTRFSKey(inode.Ino, BTRFSConstants.BTRFS_INODE_ITEM_KEY, 0);
            inode.Root.SearchKey(key, path);
            // Reads the item at slot 0 of the search path as the on-disk inode structure.
            BTRFSInodeItem inodeItem = path.GetStructure(0, (data) => Marshal.PtrToStructure<BTRFSInodeItem>(data.Data));
            FileSize = inodeItem.Size;
            // Only whole seconds are kept; the DateTime taken from the offset has Kind Unspecified
            // but holds UTC values.
            AccessTime = DateTimeOffset.FromUnixTimeSeconds((long)inodeItem.Atime.Sec).DateTime;
            CreateTime = DateTimeOffset.FromUnixTimeSeconds((long)inodeItem.Otime.Sec).DateTime;
            ModifyTime = DateTimeOffset.FromUnixTimeSeconds((long)inodeItem.Mtime.Sec).DateTime;
            IsDirectory = inode.FileType == BTRFSConstants.BTRFS_FT_DIR;
        }

        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            return obj is BTRFSFileNameInfo other && BTRFSDescriptor.Equals(other.BTRFSDescriptor);
        }

        public override int GetHashCode() => BTRFSDescriptor.GetHashCode();

        public BTRFSInode GetInode(BTRFSFileSystem fs)
        {
            var inode = DirItem?.GetInode(fs, BTRFSDescriptor.RootObjectId);
            // Falls back to the root directory's inode when there is no directory item or it
            // yields no inode.
            inode ??= ((BTRFSDirectory)fs.RootDirectory).Inode;
            return inode;
        }
    }
}
