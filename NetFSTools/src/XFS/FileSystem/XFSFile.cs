using System.Collections.Generic;
using Common;
using NetFSTools.Space;
using NetFSTools.XFS.INode;

namespace NetFSTools.XFS.FileSystem
{
    /// <summary>
    /// A file (or directory, see XFSDirectory) of an XFS volume, found through its directory entry;
    /// its data is the inode's data fork up to the file size.
    /// </summary>
    public class XFSFile : IFsFile
    {
        protected XFSFileSystem FileSystem { get; }

        public XFSFileNameInfo FileNameInfo { get; }

        public XFSFile(XFSFileSystem fileSystem, XFSFileNameInfo fileNameInfo)
        {
            FileSystem = fileSystem;
            FileNameInfo = fileNameInfo;
        }

        public object Descriptor => FileNameInfo.Descriptor;

        public object Identifier => Descriptor;

        public string SymbolicLink => FileNameInfo.Inode.Header.EntryType == XFSFileType.SYMLINK
            ? XFSSymlink.Create(FileNameInfo.Inode, FileSystem.Encoding)
            : null;

        public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace space)
        {
            // Device inodes have no data fork.
            if (FileNameInfo.Inode.DataFork != null)
                yield return new LinearSubSpace(FileNameInfo.Inode.DataFork, 0, FileNameInfo.FileSize);
        }

        public IEnumerable<IFileNameInfo> EnumFileNames()
        {
            yield return FileNameInfo;
        }

        public ExtentList GetUsedClusters(FSFileAbortToken abortHelper) =>
            FileNameInfo.Inode.DataFork?.GetUsedClusters(abortHelper) ?? new ExtentList();

        public ExtentList GetMetadataSectors(ulong startSector) => new ExtentList();

        public ExtentList GetMetadataClusters() => new ExtentList();
    }
}
