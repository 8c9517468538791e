using System.Collections.Generic;
using System.Linq;
using NetFSTools.HFS.DataStructures;
using Common;

namespace NetFSTools.HFS
{
    /// <summary>
    /// Represents a single HFS / HFS+ / HFSX folder.
    /// </summary>
    public class HFSDirectory : IFSDirectory
    {
        private readonly HfsFileNameInfo __FileNameInfo;
        private readonly HfsCatalogBTree __CatalogFile;

        /// <summary>
        /// Creates a folder from its catalog record.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">Thrown if the catalog record passed is null.</exception>
        public HFSDirectory(HfsFileSystem fileSystem, HfsCatalogBTree catalogFile, HfsCatalogRecord record)
        {
            if (record == null)
            {
                throw new System.ArgumentNullException("HFSDirectory c-tor. HFSCatalogRecord is null.");
            }

            __FileNameInfo = new HfsFileNameInfo(record);
            __CatalogFile = catalogFile;
        }

        public object Descriptor => __FileNameInfo.Descriptor;

        public object Identifier => __FileNameInfo.ID;

        public string SymbolicLink => null;

        /// <summary>
        /// Lists the folder's files and subfolders, in catalog key order.
        /// </summary>
        public IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem FileSystem, bool fast = false)
        {
            return __CatalogFile.GetFolderContents(__FileNameInfo.ID).Select(record => (IFileNameInfo)new HfsFileNameInfo(record));
        }

        /// <summary>
        /// A folder has no data stream.
        /// </summary>
        public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace space)
        {
            return Enumerable.Empty<ILinearSpace>();
        }

        public IEnumerable<IFileNameInfo> EnumFileNames()
        {
            yield return __FileNameInfo;
        }

        public ExtentList GetUsedClusters(FSFileAbortToken abortHelper)
        {
            return new ExtentList();
        }

        public ExtentList GetMetadataSectors(ulong startSector)
        {
            return new ExtentList();
        }

        public ExtentList GetMetadataClusters()
        {
            return new ExtentList();
        }
    }
}
