using System.Collections.Generic;
using NetFSTools.HFS.DataStructures;
using Common;
using NetFSTools.Space;
using System.Linq;

namespace NetFSTools.HFS
{
    /// <summary>
    /// Represents a single HFS / HFS+ / HFSX file.
    /// </summary>
    public class HFSFile : IFsFile
    {
        private readonly HfsFileNameInfo __FileNameInfo;
        private readonly HfsFileSystem __FileSystem;
        private string __SymbolicLink;

        /// <summary>
        /// Creates a file from its catalog record.
        /// </summary>
        /// <param name="fileSystem">The file system the file belongs to.</param>
        /// <param name="record">The file's catalog record.</param>
        /// <exception cref="System.ArgumentNullException">Thrown if the catalog record passed is null.</exception>
        public HFSFile(HfsFileSystem fileSystem, HfsCatalogRecord record)
        {
            if (record == null)
            {
                throw new System.ArgumentNullException("HFSFile c-tor. HFSCatalogRecord is null.");
            }

            __FileNameInfo = new HfsFileNameInfo(record);
            __FileSystem = fileSystem;
        }

        public object Descriptor
        {
            get
            {
                return __FileNameInfo.Descriptor;
            }
        }

        public object Identifier
        {
            get
            {
                return __FileNameInfo.ID;
            }
        }

        /// <summary>
        /// Computed on first access from the first data stream and stored in __SymbolicLink. A null
        /// result is not stored, so it is computed again on every later access.
        /// </summary>
        public string SymbolicLink => __SymbolicLink ?? (__SymbolicLink = FsHelper.InitializeLink(__FileNameInfo, __FileSystem, EnumDataStreams(__FileSystem.Space).FirstOrDefault()));

        /// <summary>
        /// The function enumerates all data streams of given HFS file.
        /// </summary>
        /// <param name="space">Reference to a disk's IClusterSpace interface.</param>
        /// <returns>A lazy collection holding the file's data stream.</returns>
        public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace space)
        {
            // This is an iterator, so this check runs on the first MoveNext, not when
            // EnumDataStreams is called. The space argument is only checked; the stream is built
            // over the file system's DataSpace.
            if(space == null)
            {
                throw new System.ArgumentNullException("HFSFile.EnumDataStreams method. IClusterSpace is null.");
            }

            // The data fork extents count allocation blocks, so they are mapped onto DataSpace,
            // which is grouped in allocation blocks, rather than onto the sector-level space.
            ILinearSpace dataStream = new ClusterLinearizer(new MappedClusterSpace(__FileSystem.DataSpace, __FileNameInfo.DataStream), __FileNameInfo.FileSize);
            yield return dataStream;
            
        }

        public IEnumerable<IFileNameInfo> EnumFileNames()
        {
            yield return __FileNameInfo;
        }

        public ExtentList GetUsedClusters(FSFileAbortToken abortHelper)
        {
            // Only the data fork is reported; abortHelper is never consulted.
            return __FileNameInfo.DataStream;
        }

        /// <summary>
        /// This method is not supported. For internal driver's usage only.
        /// </summary>
        public ExtentList GetMetadataSectors(ulong startSector)
        {
            return new ExtentList();
        }

        /// <summary>
        /// This method is not supported. For internal driver's usage only.
        /// </summary>
        public ExtentList GetMetadataClusters()
        {
            return new ExtentList();
        }
    }
}
