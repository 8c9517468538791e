/*
 * Represents an APFS directory by its inode number. It lists children by walking the volume's root
 * B-tree from a directory-record key built for that inode. Each matching record's target id is
 * looked up as an inode, and compressed entries are left out. The directory has no data streams
 * and names itself with a single '.' entry whose times are DateTime.MinValue and size is zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using NetFSTools.APFS.BTree;
using NetFSTools.APFS.DataStructures;
using NetFSTools.APFS.DataStructures.Native;
using Common;

namespace NetFSTools.APFS
{
    public class ApfsDirectory : IFSDirectory, IFsFile
    {
        private readonly ulong __Inode;

        // ReSharper disable once InconsistentNaming
        private ApfsDirectoryFileNameInfo __FileNameInfo;

        public ApfsDirectory(ulong inode)
        {
            __Inode    = inode;
            Descriptor = inode;
        }

        public object Descriptor { get; }

        public object Identifier => throw new NotImplementedException();

        public string SymbolicLink => null;

        public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace space)
        {
            return Enumerable.Empty<ILinearSpace>();
        }

        /// <summary>
        /// Needs an ApfsVolume; any other file system, or null, throws PartitionException.
        /// </summary>
        public IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem FileSystem, bool fast = false)
        {
            var volume = FileSystem as ApfsVolume;

            if (volume == null)
            {
                throw new PartitionException("ApfsDirectory: Filesystem is not APFS");
            }

            IApfsBTreeKey<APFS_Name> searchKey;

            // The key layout depends on the volume's name format. Both forms clear the top four
            // bits of the inode and put the directory-record type there, with zero extra fields
            // and an empty name as the starting point for iteration.
            if (volume.IsNewTextFormat)
            {
                searchKey = new APFS_EntryKeyName(
                    ((__Inode & 0x0FFFFFFFFFFFFFFF) | ApfsNodeEntryKeyType.NAME_9),
                    0,
                    0,
                    string.Empty);
            }
            else // Old format
            {
                searchKey = new APFS_EntryKeyNameOld(
                    ((__Inode & 0x0FFFFFFFFFFFFFFF) | ApfsNodeEntryKeyType.NAME_9),
                    0,
                    string.Empty);
            }

            var iterator = new ApfsBTreeIterator<APFS_Name>(volume.RootDirBTree, searchKey);

            while (true)
            {
                var entry    = iterator.GetEntry();
                var foundKey = searchKey.Parse(entry.Key);
                var val      = searchKey.ParseValue(entry.Val);

                // The walk ends at the first entry that no longer matches the search key, which
                // marks the end of this directory's records.
                if (!BTreeHelper.ValidateFound(searchKey, foundKey))
                {
                    break;
                }

                // The record's value holds the child's id, which is resolved to full inode and
                // name information.
                var nodeInfo = volume.LookupInode(val.Id);

                // Compressed entries are skipped, not returned.
                if (nodeInfo.ApfsInode.InodeStruct.IsCompressed == false)
                {
                    yield return nodeInfo;
                }

                // Because the method is an iterator, each advance happens only when the caller
                // asks for the next child.
                iterator.Next();
            }
        }

        public IEnumerable<IFileNameInfo> EnumFileNames()
        {
            // The '.' entry is created on first use and reused on later calls.
            yield return __FileNameInfo ??= new ApfsDirectoryFileNameInfo(__Inode);
        }

        public ExtentList GetMetadataClusters()
        {
            throw new NotImplementedException();
        }

        public ExtentList GetMetadataSectors(ulong startSector)
        {
            throw new NotImplementedException();
        }

        public ExtentList GetUsedClusters(FSFileAbortToken abortHelper)
        {
            throw new NotImplementedException();
        }

        private class ApfsDirectoryFileNameInfo : IFileNameInfo, IFileAttributes
        {
            public ApfsDirectoryFileNameInfo(object descriptor)
            {
                Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
            }

            public object Descriptor { get; }

            public DateTime AccessTime => DateTime.MinValue;

            public FileAttributes Attributes => 0;

            public DateTime CreateTime => DateTime.MinValue;

            public string FileName => ".";

            public bool IsAlias => false;

            public bool IsDirectory => true;

            public DateTime ModifyTime => DateTime.MinValue;

            public ulong FileSize => 0;
        }
    }
}
