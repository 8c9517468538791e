/*
 * Opens an HFS, HFS+ or HFSX volume inside a sector range of a disk and builds the objects that
 * read it. The constructor reads the volume header and then builds, in order, the allocation-block
 * data space, the extents overflow tree, the catalog tree, the allocation bitmap and the root
 * directory, because each later object uses what the earlier ones produce. Descriptor lookups all
 * go through the catalog tree. For HFS+ and HFSX, deleted catalog records are recovered by finding
 * the journal header near the block the volume header names and scanning the journal two
 * allocation blocks at a time.
 */
using System;
using NetFSTools.HFS.DataStructures;
using NetFSTools.HFS.Utils;
using Common;
using NetFSTools.Space;
using NetFSTools.HFS.DataStructures.Native;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace NetFSTools.HFS
{
    public class HfsFileSystem : IFileSystemWithBitmap, IFileSystem
    {
        public const int CLUSTER_CACHE_ITEM_SIZE = 8192;

        private readonly HFSDirectory __RootDirectory;
        private readonly HfsBitmap __Bitmap;
        private readonly string __PartitionLabel;

        public ulong StartSector { get; }
        public ulong SectorCount { get; }
        public HfsCatalogBTree CatalogFile { get; }
        internal HfsExtentOverflowBTree OverflowFile { get; }
        public HfsVolumeHeader VolumeHeader { get; }

        public HfsHelper HfsHelper { get; }

        public HfsFileSystem(IClusterSpace space, ulong startSector, ulong sectorCount)
        {
            // Limits all reads to the partition, so cluster 0 of Space is the partition's
            // startSector.
            Space = new BoundedClusterSpace(space, startSector, sectorCount) ?? throw new ArgumentNullException("space");

            StartSector = startSector;
            SectorCount = sectorCount;
            VolumeHeader = new HfsVolumeHeader(NetFSTools.HFS.HfsHelper.GetVolumeHeaderSegment(Space));
            // Skips the FirstAllocationBlock clusters of Space and groups BlockSize / 512 of them
            // per cluster, so a 4096-byte block gives clusters of 8 sectors.
            DataSpace = new ClusterMultiplier(new BoundedClusterSpace(Space, VolumeHeader.FirstAllocationBlock, Space.ClusterCount - VolumeHeader.FirstAllocationBlock), VolumeHeader.BlockSize / 512);
            // Allocation block cluster size is non-default
            OverflowFile = new HfsExtentOverflowBTree(new MappedClusterSpace(Space, VolumeHeader.ExtentsOverflowFile), VolumeHeader.HFSType);
            
            // The catalog is built after the overflow tree because it receives it, along with the
            // allocation block size taken from DataSpace.
            CatalogFile = new HfsCatalogBTree(new MappedClusterSpace(Space, VolumeHeader.CatalogFile), VolumeHeader.HFSType, OverflowFile, DataSpace.ClusterSize);


            // The bitmap reads the allocation file through that file's extents, relative to the
            // partition.
            __Bitmap = new HfsBitmap(new MappedClusterSpace(Space, VolumeHeader.AllocationFile));
            Encoding = Encoding.UTF8;
            DefaultEncoding = Encoding;


            // A missing root record means the volume cannot be opened, so the constructor throws.
            HfsCatalogRecord rootDirectoryRecord = CatalogFile.GetRootDirectory();
            if (rootDirectoryRecord == null)
            {
                throw new BadRootDirectoryException("Cannot read root directory");
            }

            // The volume label is the root folder's name.
            __PartitionLabel = rootDirectoryRecord.Name;
            __RootDirectory = new HFSDirectory(this, CatalogFile, rootDirectoryRecord);

            if (__RootDirectory == null)
            {
                throw new BadRootDirectoryException("Cannot read root directory");
            }

            // Created after the catalog and root directory are assigned, since it receives this
            // object.
            HfsHelper = new HfsHelper(this);

            OccupiedSpace = new PartitionBitmapSpace(this);
        }

        
        public bool IsEncrypted => false;

        public bool IsUnlocked => true;



        public IEnumerable<HFSDirectory> GetAllDirectories()
        {
            // ToList builds every directory object at once instead of lazily.
            return HfsHelper.ScanResult.Folders.Select(record => new HFSDirectory(this, CatalogFile, record)).ToList();
        }

        public IEnumerable<HfsCatalogRecord> GetDeletedEnitities(CancellationToken token, Action<float, int, int> scanHfsFileSystemCallBack, Action<float> searchJournalCallback, Action<float> analysJournalCallback)
        {
            List<HfsCatalogRecord> deletedEntities = new List<HfsCatalogRecord>();
            // The progress callback is stored before PrepareForRecover runs, so that call can
            // report progress.
            HfsHelper.__ScanHfsProgress = scanHfsFileSystemCallBack;
            HfsHelper.PrepareForRecover(token);
            HfsType type = VolumeHeader.HFSType;

            if (token.IsCancellationRequested) return deletedEntities;

            // Plain HFS gives an empty result, since only the HFS+ and HFSX paths look for a
            // journal.
            if (type == HfsType.Hfs)
            {
                return deletedEntities;
            }

            // Sectors per allocation block, for example 8 for 4096-byte blocks.
            uint numberOfSectors = VolumeHeader.BlockSize / 512;

            HfsJournalHeader journalHeader = new HfsJournalHeader();
            ulong journalHeaderBlock = 0;

            // Item2 is the allocation block that holds the journal header; the journal offsets
            // below are counted from it.
            Tuple<HfsJournalHeader, ulong> result = GetJournalHeader(searchJournalCallback, token);
            if (result != null)
            {
                journalHeader = result.Item1;
                journalHeaderBlock = result.Item2;
            }
            else
            {
                return deletedEntities;
            }
            ulong currentJournalOffset = 0;

            // Each pass reads two allocation blocks, for example 512 * 8 * 2 = 8192 bytes.
            uint bytesToAnalyse = Space.ClusterSize * numberOfSectors * 2;
            Segment segment = new Segment(bytesToAnalyse);

            uint blockSize = VolumeHeader.BlockSize;
            long i = 0;
            while (currentJournalOffset < journalHeader.Size)
            {
                if (token.IsCancellationRequested) return deletedEntities;
                try
                {
                    // The journal offset is turned into a sector: offset 8192, block size 4096 and
                    // header block 100 give (2 + 100) * 8 = 816.
                    Space.ReadClusters((currentJournalOffset / blockSize + journalHeaderBlock) * numberOfSectors, numberOfSectors * 2, segment);
                    // Progress is reported once every 20 chunks.
                    if (analysJournalCallback != null && i % 20 == 0)
                    {
                        analysJournalCallback((float)currentJournalOffset / (float)journalHeader.Size);
                    }
                    i++;
                    deletedEntities.AddRange(HfsHelper.GetDeletedEntities(segment));
                }
                catch
                {
                    //cluster was corrupted no need to analyse it
                }

                // The offset advances even when the read or parse failed, so a bad chunk is
                // skipped and the loop still ends.
                currentJournalOffset += bytesToAnalyse;
            }

            return deletedEntities;

        }

        /// <summary>
        /// Probes at most 400 positions around the journal info block, at offsets 0, 0, 1, -1, 2,
        /// -2 and so on up to -199, and returns the first match.
        /// </summary>
        public Tuple<HfsJournalHeader, ulong> GetJournalHeader(Action<float> callBack, CancellationToken token)
        {
            if (VolumeHeader.HFSType == HfsType.Hfs)
            {
                return null;
            }

            int numberOfTests = 400;
            for (int i = 0; i < numberOfTests; i++)
            {
                if (token.IsCancellationRequested) return null;
                int offset = i % 2 == 0 ? i / 2 : -(i / 2);
                var result = GetJournalHeader(VolumeHeader.NativeFields.journalInfoBlock + offset);

                if (result != null)
                {
                    return result;
                }

                if (callBack != null && numberOfTests > 0)
                {
                    callBack(((float)i / (float)numberOfTests));
                }
            }
            return null;
        }

        private Tuple<HfsJournalHeader, ulong> GetJournalHeader(long startOffset)
        {
            // Each probe step is 4 MiB of allocation blocks, for example 1024 blocks of 4096
            // bytes.
            uint journalHeaderAtempSpace = 4194304;
            uint allocationBlockCountAtempt = journalHeaderAtempSpace / VolumeHeader.BlockSize;
            Segment rawHeader = new Segment(512);
            long startFrom = startOffset;
            uint numOfSectors = VolumeHeader.BlockSize / 512;
            // Tests 20 positions from 10 steps below startOffset to 9 steps above, each a step
            // apart, and skips negative block numbers.
            for (long i = startFrom - allocationBlockCountAtempt * 10; i < startFrom + allocationBlockCountAtempt * 10; i += allocationBlockCountAtempt)
            {
                if (i < 0) continue;
                // Reads only the first sector of the candidate block.
                Space.ReadClusters((ulong)i * (numOfSectors), 1, rawHeader);
                HfsJournalHeader journalHeader = (HfsJournalHeader)CustomMarshaler.PtrToStructure(rawHeader, typeof(HfsJournalHeader));

                // A header is accepted only if its Endian field reads 0x12345678.
                if (journalHeader.Endian == 0x12345678)
                {
                    return new Tuple<HfsJournalHeader, ulong>(journalHeader, (ulong)i);
                }

                // The same sector is read a second time with the runtime marshaler, and the
                // candidate is accepted if either reading matches.
                journalHeader = (HfsJournalHeader)System.Runtime.InteropServices.Marshal.PtrToStructure(rawHeader.Data, typeof(HfsJournalHeader));
                if (journalHeader.Endian == 0x12345678)
                {
                    return new Tuple<HfsJournalHeader, ulong>(journalHeader, (ulong)i);
                }
            }
            return null;
        }


    #region IFileSystem implementation
    /// <summary>
    /// Taken directly from the volume header's first allocation block value.
    /// </summary>
    public ulong FirstClusterSector => VolumeHeader.FirstAllocationBlock;

        public IClusterSpace DataSpace { get; }
        
        /// <summary>
        /// Gets a reference to the disk's root directory.
        /// </summary>
        public IFSDirectory RootDirectory
        {
            get
            {
                return __RootDirectory;
            }
        }
        
        /// <summary>
        /// Gets a reference to the disk's system directory.
        /// </summary>
        public IFSDirectory SystemDirectory => null;

        public IClusterSpace Space { get; private set; }

        public string FSTypeName => VolumeHeader.HFSType.ToString();

        public string PartitionLabel => __PartitionLabel;

        public string FSVersion => VolumeHeader.Version.ToString();

        public bool IsFSCaseSensitive => true;

        public bool HardLinksSupported => true;

        public IPartitionOccupiedSpace OccupiedSpace { get; }

        public IFileSystemBitmap Bitmap => __Bitmap;

        /// <summary>
        /// Matches the multiplier used for DataSpace.
        /// </summary>
        public ulong SectorsPerCluster => VolumeHeader.BlockSize / 512;

        public void Verify(VerifyLevel level)
        {
            // Verification is not offered at any level.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Evaluates whether a descriptor represents a directory or a file.
        /// </summary>
        /// <param name="descriptor">The descriptor of file system object.</param>
        /// <returns>true is the descriptor is a directory; false otherwise.</returns>
        public bool IsDirectory(object descriptor)
        {
            // Fetches the full catalog record just to read its directory flag.
            return CatalogFile.GetCatalogRecord(descriptor).IsDirectory;
        }

        public IFsFile FileForDescriptor(object descriptor)
        {
            return new HFSFile(this, CatalogFile.GetCatalogRecord(descriptor));
        }

        public IFSDirectory DirectoryForDescriptor(object descriptor)
        {
            return new HFSDirectory(this, CatalogFile, CatalogFile.GetCatalogRecord(descriptor));
        }

        /// <summary>
        /// Wraps the record as a file whatever kind of record the descriptor names.
        /// </summary>
        public IFsFile FSObjectForDescriptor(object descriptor)
        {
            return new HFSFile(this, CatalogFile.GetCatalogRecord(descriptor));
        }

        #endregion

        #region IDirectoryHelper        
        public IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory directory)
        {
            foreach (IFileNameInfo file in directory.EnumDirContents(this,false))
            {
                yield return file;
            }
        }

        /// <summary>
        /// Evaluates whether a given descriptor points to root directory.
        /// </summary>
        /// <param name="descriptor">Directory descriptor.</param>
        /// <returns>true if input descriptor is equal to root directory descriptor, false otherwise.</returns>
        public bool IsRootDirDescriptor(object descriptor)
        {
            // == on object compares references, so only the same descriptor instance the root
            // directory holds returns true, not an equal copy.
            if (__RootDirectory.Descriptor == descriptor)
            {
                return true;
            }
            return false;
        }

        #endregion

        #region Encoding
        
        /// <summary>
        /// Gets or sets a value that represents how to decode disk strings into Unicode strings.
        /// </summary>
        public Encoding Encoding { get; set; }

        /// <summary>
        /// Gets a value that represents how to decode disk strings into Unicode strings using default implementation.
        /// </summary>
        public Encoding DefaultEncoding { get; }

        #endregion

        /// <summary>
        /// Setting true wraps Space in a cache once; setting false does nothing. DataSpace, the
        /// trees and the bitmap were built from the earlier Space, so only reads made through Space
        /// afterwards go through the cache.
        /// </summary>
        public bool Cached { get => Space is CachedSpace; set { if (value && !(Space is CachedSpace)) Space = new CachedSpace(Space, 7, 128); } }
    }
}
