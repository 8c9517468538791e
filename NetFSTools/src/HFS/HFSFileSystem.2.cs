/*
 * Opens an HFS volume over a cluster space and exposes it through IFileSystem. The constructor
 * reads and checks the volume header from cluster 2. It builds a data space from the header's
 * allocation-block geometry. It then loads the extents overflow tree, the catalog tree, the
 * allocation bitmap and the root directory, in that order. Descriptor lookups, file and directory
 * wrappers and directory listing all resolve through the shared catalog tree.
 */
using System;
using NetFSTools.HFS.DataStructures.Native;
using Common;
using NetFSTools.HFS.Utils;
using System.Collections.Generic;

namespace NetFSTools.HFS
{
    public class HFSFileSystem : IFileSystem
    {
        /// <summary>
        /// Underlying space, read through a 512-byte segment for the volume header. The Cached
        /// setter may replace it with a caching wrapper.
        /// </summary>
        IClusterSpace __Space;
        HFSVolumeHeader __VolumeHeader;
        /// <summary>
        /// Space starting at FirstAllocationBlock, grouped so that one cluster is one allocation
        /// block.
        /// </summary>
        IClusterSpace __DataSpace;
        System.Text.Encoding __Encoding;
        HFSCatalogBTree __CatalogFile;
        HFSDirectory __RootDirectory;
        HFSExtentOverflowBTree __OverflowFile;
        HFSBitmap __Bitmap;

        public HFSFileSystem(IClusterSpace space)
        {
            if (space == null)
                throw new ArgumentNullException("HFSFileSystem c-tor. Space is null.");

            __Space = space;

            // The segment size matches the 512 divisor used for BlockSize below.
            Segment volumeHeaderSegment = new Segment(512);
            __Space.ReadClusters(2, 1, volumeHeaderSegment);

            __VolumeHeader = new HFSVolumeHeader(volumeHeaderSegment);

            // Smaller sizes would make BlockSize / 512 zero, leaving the data space with no
            // sectors per cluster.
            if (__VolumeHeader.BlockSize < 512)
                throw new ArgumentException("HFSFileSystem c-tor. Invalid allocation block size in volume header.", "space");

            if (__VolumeHeader.FirstAllocationBlock > __Space.ClusterCount)
                throw new ArgumentException("HFSFileSystem c-tor. First allocation block lies beyond the end of the space.", "space");

            // For example, BlockSize 4096 groups 8 underlying clusters per data cluster, covering
            // from FirstAllocationBlock to ClusterCount.
            __DataSpace = new ClusterMultiplier(new BoundedClusterSpace(__Space, __VolumeHeader.FirstAllocationBlock, __Space.ClusterCount - __VolumeHeader.FirstAllocationBlock), __VolumeHeader.BlockSize / 512);

            // read overflow file
            //
            // NOTE: This file must be read first, because of possibility of 
            // overflow extents in the catalog file.

            __OverflowFile = new HFSExtentOverflowBTree(new MappedClusterSpace(__Space, __VolumeHeader.ExtentsOverflowFile), __VolumeHeader.HFSType);

            // read catalog file
            __CatalogFile = new HFSCatalogBTree(new MappedClusterSpace(__Space, __VolumeHeader.CatalogFile), __VolumeHeader.HFSType, __OverflowFile, __DataSpace.ClusterSize);
           
            // create allocation bit map
            __Bitmap = new HFSBitmap(new MappedClusterSpace(__Space, __VolumeHeader.AllocationFile));

            // UTF8 is only the initial value; the Encoding setter can replace it.
            __Encoding = System.Text.Encoding.UTF8;

            // create root directory
            __RootDirectory = new HFSDirectory(this, __CatalogFile, __CatalogFile.GetRootDirectory());
        }

        /// <summary>
        /// Returns the header's FirstAllocationBlock, the offset at which the data space begins in
        /// the underlying space.
        /// </summary>
        public ulong FirstClusterSector { get { return this.__VolumeHeader.FirstAllocationBlock; } }
        public IClusterSpace DataSpace { get { return this.__DataSpace; } }
        public IFsDirectory RootDirectory { get { return this.__RootDirectory; } }
        public IFsDirectory SystemDirectory { get { return null; } }
        public IClusterSpace Space { get { return this.__Space; } }
        public string FSTypeName { get { return __VolumeHeader.HFSType.ToString(); } }
        public HFSVolumeHeader VolumeHeader { get { return this.__VolumeHeader; } }
        public string FSVersion { get { return __VolumeHeader.Version.ToString(); } }
        public bool IsFSCaseSensitive { get { return true; } }
        public IFileSystemBitmap Bitmap { get { return __Bitmap; } }
        /// <summary>
        /// Integer division, so BlockSize 4096 yields 8.
        /// </summary>
        public ulong SectorsPerCluster { get { return __VolumeHeader.BlockSize / 512; } }

        public void Verify(VerifyLevel Level)
        {
            throw new NotSupportedException();
        }

        public bool IsDirectory(object Descriptor)
        {
            return __CatalogFile.GetCatalogRecord(Descriptor).IsDirectory;
        }

        public IFsFile FileForDescriptor(object Descriptor)
        {
            return new HFSFile(this, __CatalogFile.GetCatalogRecord(Descriptor));
        }

        public IFsDirectory DirectoryForDescriptor(object Descriptor)
        {
            return new HFSDirectory(this, __CatalogFile, __CatalogFile.GetCatalogRecord(Descriptor));
        }

        /// <summary>
        /// Builds the same HFSFile wrapper as FileForDescriptor, even for directory records.
        /// </summary>
        public IFsFile FSObjectForDescriptor(object Descriptor)
        {
            return new HFSFile(this, __CatalogFile.GetCatalogRecord(Descriptor));
        }

        public IEnumerable<IFileNameInfo> EnumDirContents(IFsDirectory Directory)
        {
            // Passes false to the directory's own enumeration and streams its results lazily.
            foreach (IFileNameInfo fileNameInfo in Directory.EnumDirContents(this, false))
                yield return fileNameInfo;
        }

        public bool IsRootDirDescriptor(object Descriptor)
        {
            // Both operands are typed object, so this is a reference comparison, and separately
            // boxed values never match.
            if (__RootDirectory.Descriptor == Descriptor)
                return true;
            else
                return false;
        }

        public System.Text.Encoding Encoding
        {
            get
            {
                return __Encoding;
            }
            set
            {
                __Encoding = value;
            }
        }

        public bool Cached
        {
            get
            {
                return (__Space is CachedSpace);
            }
            set
            {
                // Wraps the space at most once, and setting false leaves it unchanged. The data
                // space, trees and bitmap were built on the earlier reference, so they do not read
                // through the wrapper.
                if (value && !(__Space is CachedSpace))
                    __Space = new CachedSpace(__Space, 7, 128);
            }
        }
    }
}
