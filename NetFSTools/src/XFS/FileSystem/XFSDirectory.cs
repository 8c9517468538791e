using System.Collections.Generic;
using NetFSTools.XFS.INode;
using NetFSTools.XFS.INode.Directory;

namespace NetFSTools.XFS.FileSystem
{
    /// <summary>
    /// A directory of an XFS volume in any of its formats (short form in the inode, block, leaf,
    /// node or B+tree); entries are listed as the volume stores them.
    /// </summary>
    public class XFSDirectory : XFSFile, IFSDirectory
    {
        public XFSDirectory(XFSFileSystem fileSystem, XFSFileNameInfo fileNameInfo)
            : base(fileSystem, fileNameInfo)
        {
        }

        public IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem fileSystem, bool fast = false)
        {
            foreach (IXFSEntryDescriptor entry in XFSEntryDirectory.Create(FileNameInfo.Inode, FileSystem).EnumDirContents())
            {
                yield return new XFSFileNameInfo(entry.Name, new XFSInode(FileSystem.XFSSpace, entry.InodeNumber));
            }
        }
    }
}
