/*
 * Opens a file's data as a linear space, first following its symbolic link once through
 * GetFileSystemEntryBySymbolicLink. NTFS files give the default stream when the name is empty and
 * the named stream otherwise. Other file systems ignore the name and return their last enumerated
 * stream, or null when there is none.
 */
using NetFSTools.APFS;
using NetFSTools.NTFS;
using Common;

namespace NetFSTools
{
    public static class IFsFileExtensions
    {
        public static ILinearSpace GetDataStream(this IFsFile file, IFileSystem fileSystem, string fullFilePath, string dataStream)
        {
            if (!string.IsNullOrEmpty(file.SymbolicLink))
            {
                file = fileSystem.GetFileSystemEntryBySymbolicLink(fullFilePath, file.SymbolicLink, false);
            }
            NtfsFile ntfsFile = file as NtfsFile;
            if (ntfsFile != null)
            {
                if (string.IsNullOrEmpty(dataStream))
                {
                    return ntfsFile.GetDefaultDataStreamSpace(fileSystem.Space);
                }
                NTFSDataStreamDescriptor desc = ntfsFile.DataDescriptorForName(dataStream);
                return NtfsFile.DataStreamDescToLinearSpace(fileSystem.Space, desc);
            }

            ILinearSpace lastSpace = null;
            foreach (ILinearSpace ds in file.EnumDataStreams(fileSystem.Space))
            {
                lastSpace = ds;
            }

            return lastSpace;
        }
    }
}
