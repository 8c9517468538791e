using System;
using System.Collections.Generic;
using System.Linq;
using Common;

namespace NetFSTools.Ext
{
    /// <summary>
    /// A file (or directory, see ExtDirectory) of an Ext volume, found through its directory entry.
    /// </summary>
    public class ExtFile : IFsFile
    {
        /// <summary>
        /// A link target shorter than the 60 bytes of i_block is kept in i_block itself.
        /// </summary>
        private const ulong FAST_SYMLINK_MAX_SIZE = 60;

        private readonly ExtFileNameInfo __FileNameInfo;
        private ExtClusterSpace __ObjectSpace;
        private string __SymbolicLink;

        public ExtFile(ExtFileSystem fileSystem, ExtFileNameInfo fileNameInfo)
        {
            FileSystem = fileSystem ?? throw new ArgumentNullException($"ExtFile.ExtFileSystem {fileSystem}");
            __FileNameInfo = fileNameInfo ?? throw new ArgumentNullException($"ExtFile.ExtFileNameInfo {fileNameInfo}");
        }

        protected ExtFileSystem FileSystem { get; }

        /// <summary>
        /// The inode's blocks; read on first use.
        /// </summary>
        public ExtClusterSpace ObjectSpace => __ObjectSpace ??= new ExtClusterSpace(FileSystem, __FileNameInfo.InodeNumber);

        public object Descriptor => __FileNameInfo.Descriptor;

        public object Identifier => Descriptor;

        public string SymbolicLink
        {
            get
            {
                if (__SymbolicLink != null || !ObjectSpace.Inode.IsLink)
                    return __SymbolicLink;

                if (__FileNameInfo.FileSize < FAST_SYMLINK_MAX_SIZE)
                {
                    byte[] target = Helper.GetByteArray(ObjectSpace.Inode.InodeDataSegment).Take((int)__FileNameInfo.FileSize).ToArray();
                    __SymbolicLink = FileSystem.Encoding.GetString(target);
                }
                else
                {
                    __SymbolicLink = FsHelper.InitializeLink(__FileNameInfo, FileSystem, EnumDataStreams(FileSystem.DataSpace).First());
                }
                return __SymbolicLink;
            }
        }

        public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace space)
        {
            yield return new ClusterLinearizer(ObjectSpace, __FileNameInfo.FileSize);
        }

        public IEnumerable<IFileNameInfo> EnumFileNames()
        {
            yield return __FileNameInfo;
        }

        public ExtentList GetUsedClusters(FSFileAbortToken abortHelper)
        {
            ExtentList extents = new ExtentList();
            foreach (Extent extent in ObjectSpace.ExtentList)
            {
                if (abortHelper.IsAborted)
                    return new ExtentList();
                // Holes have no blocks.
                if (extent.Tag != ExtentList.NONE_CLUSTER)
                    extents.AddMapping(extent);
            }
            return extents;
        }

        public ExtentList GetMetadataSectors(ulong startSector) => new ExtentList();

        public ExtentList GetMetadataClusters() => new ExtentList();
    }
}
