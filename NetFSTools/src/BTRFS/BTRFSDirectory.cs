/*
 * Wraps a BTRFS directory inode for the generic file-system interfaces. The root is built from the
 * default root tree's root directory id, and other directories resolve their inode from a
 * BTRFSFileNameInfo. EnumDirContents walks the directory's index items through
 * BTRFSIterateDirCtrl. Directories expose no data streams, and the identifier and cluster queries
 * throw NotSupportedException.
 */
using NetFSTools.BTRFS.DataStructures;
using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace NetFSTools.BTRFS
{
    internal class BTRFSDirectory : IFSDirectory, IFsFile
    {
        public readonly BTRFSFileNameInfo FileNameInfo;

        private readonly BTRFSFileSystem __FS;

        /// <summary>
        /// Resolves to the BTRFSFileNameInfo itself, so directories compare by inode number and
        /// root id.
        /// </summary>
        public object Descriptor => FileNameInfo.Descriptor;
        public object Identifier => throw new NotSupportedException();
        public string SymbolicLink => null;

        public BTRFSInode Inode { get; }

        private BTRFSDirectory(BTRFSFileNameInfo fileNameInfo, BTRFSInode inode, BTRFSFileSystem fs)
        {
            FileNameInfo = fileNameInfo;
            Inode = inode;
            this.__FS = fs;
        }

        public static BTRFSDirectory CreateRootDirectory(BTRFSFileSystem fs)
        {
            BTRFSInode inode = new BTRFSInode(fs.DefaultRoot, fs.DefaultRoot.RootDirId, BTRFSConstants.BTRFS_FT_DIR);
            return new BTRFSDirectory(new BTRFSFileNameInfo(inode), inode, fs);
        }

        public static BTRFSDirectory CreateDirectory(BTRFSFileNameInfo filenameInfo, BTRFSFileSystem fs)
        {
            return new BTRFSDirectory(filenameInfo, filenameInfo.GetInode(fs), fs);
        }

        public IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem FileSystem, bool fast = false)
        {
            // Matches every DIR_INDEX item of this inode, at any offset from 0 to ulong.MaxValue.
            BTRFSKeyRange filter_key = new BTRFSKeyRange(Inode.Ino, BTRFSConstants.BTRFS_DIR_INDEX_KEY, BTRFSConstants.BTRFS_DIR_INDEX_KEY, 0, ulong.MaxValue);
            BTRFSPath path = BTRFSPath.Create();
            // If no matching key is found, the enumeration is empty. Because this is an iterator,
            // the search runs only once the caller starts enumerating. The FileSystem and fast
            // parameters are not read.
            if (!Inode.Root.SearchKeysStart(filter_key, path))
                yield break;

            BTRFSIterateDirCtrl ctrl = new BTRFSIterateDirCtrl(path, Inode, filter_key, __FS);
            foreach (BTRFSFileNameInfo item in ctrl)
                yield return item;
        }

        public IEnumerable<IFileNameInfo> EnumFileNames()
        {
            return Enumerable.Repeat(FileNameInfo, 1);
        }
        public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace space)
        {
            return Enumerable.Empty<ILinearSpace>();
        }

        public ExtentList GetMetadataClusters()
        {
            throw new NotSupportedException();
        }

        public ExtentList GetMetadataSectors(ulong startSector)
        {
            throw new NotSupportedException();
        }

        public ExtentList GetUsedClusters(FSFileAbortToken abortHelper)
        {
            throw new NotSupportedException();
        }
    }
}
