/*
 * A file that can list its entries within a given file system; fast defaults to false.
 */
using System.Collections.Generic;

namespace NetFSTools;

public interface IFSDirectory : IFsFile
{
    IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem FileSystem, bool fast = false);
}
