using System;
using System.Collections.Generic;
using Common;

namespace NetFSTools.Ext
{
    /// <summary>
    /// A directory of an Ext volume: its blocks hold a chain of entries (inode, record length, name
    /// length, file type, name). Entries with inode 0 are unused and are skipped; "." and ".." are
    /// listed as the volume has them.
    /// </summary>
    public class ExtDirectory : ExtFile, IFSDirectory
    {
        public ExtDirectory(ExtFileSystem fileSystem, ExtFileNameInfo fileNameInfo)
            : base(fileSystem, fileNameInfo)
        {
            FirstInodeNumber = fileNameInfo.InodeNumber;
        }

        /// <summary>
        /// The directory's own inode.
        /// </summary>
        public uint FirstInodeNumber { get; }

        public IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem fileSystem, bool fast = false)
        {
            if (fileSystem == null)
                throw new ArgumentNullException($"ExtDirectory.EnumDirContents {fileSystem}");

            ExtClusterSpace space = ObjectSpace;
            using (Segment block = new Segment(space.ClusterSize))
            {
                for (ulong blockNumber = 0; blockNumber < space.ClusterCount; blockNumber++)
                {
                    space.ReadClusters(blockNumber, 1, block);

                    ulong offset = 0;
                    while (offset < space.ClusterSize)
                    {
                        ExtFileNameInfo fileNameInfo = new ExtFileNameInfo(FileSystem, block, offset);
                        // A record that cannot be read ends the block.
                        if (fileNameInfo.UsedOffset == 0)
                            break;
                        offset += fileNameInfo.UsedOffset;

                        if (fileNameInfo.InodeNumber != 0)
                            yield return fileNameInfo;
                    }
                }
            }
        }
    }
}
