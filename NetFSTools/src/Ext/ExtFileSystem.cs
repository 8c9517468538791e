/*
 * Mounts an ext-family volume found in a sector range and exposes it through the generic
 * file-system interfaces. The constructor reads and validates the superblock, builds a
 * block-addressed DataSpace, creates a group descriptor table that fills itself on demand, and
 * opens the root directory at inode 2. The descriptor methods turn ExtDescriptor objects into
 * ExtFile and ExtDirectory views. The metadata methods list blocks that hold file-system
 * structures rather than file contents: each group's bitmaps and inode table, and, by walking the
 * tree down from the root, each directory's blocks plus the extent or indirect blocks of every
 * inode it lists.
 */
using System.Text;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using NetFSTools.Space;
using System.Text.RegularExpressions;

namespace NetFSTools.Ext
{
    public class ExtFileSystem : IFileSystemWithBitmap
    {
        /// <summary>
        /// Ext keeps the root directory at inode 2, and DirectoryForDescriptor and
        /// GetContentMetadata both rely on that number.
        /// </summary>
        const int ROOT_DIRECTORY_INODE = 2;
        private readonly string __PartitionLabel;
        private readonly ExtDirectory __RootDirectory;
        private readonly ExtBitmap __Bitmap;
        
        public ulong StartSector { get; }
        public ulong SectorCount { get; }

        public ExtFileSystem(IClusterSpace space, ulong startSector, ulong sectorCount)
        {
            if (space == null)
                throw new System.ArgumentNullException("ExtFileSystem.IClusterSpace space is null");
            
            BoundedClusterSpace boundedSpace
                = new BoundedClusterSpace(space, startSector, sectorCount);

            this.Space = boundedSpace;
            StartSector = startSector;
            SectorCount = sectorCount;

            Superblock = new ExtSuperblock(
                startSector + sectorCount > startSector 
                    ? boundedSpace 
                    : new BoundedClusterSpace(space, startSector % 2, sectorCount - 2));

            // Encoding can be reassigned later, but DefaultEncoding keeps the UTF-8 value chosen
            // here.
            Encoding = System.Text.Encoding.UTF8;
            DefaultEncoding = Encoding;
            
            // The label is decoded as UTF-8, and every character matched by the path-invalid
            // pattern is removed from it.
            var name = System.Text.Encoding.UTF8.GetString(Superblock.ExtendedFields.s_volume_name);
            __PartitionLabel = Regex.Replace(name, FsHelper.GetFileAndPathInvalidCharactersRegex(), "");
            // Needs Superblock.BlockSize, so it must come after the superblock read. The
            // multiplier groups BlockSize / SECTOR_SIZE sectors per cluster, so DataSpace cluster
            // numbers are ext block numbers. It wraps Space as it is at this point, so later
            // changes to Space through Cached do not reach it.
            DataSpace = new CachedSpace(new ClusterMultiplier(new BoundedClusterSpace(Space, 0, Space.ClusterCount),
                Superblock.BlockSize / ExtHelper.SECTOR_SIZE), 7, 128);

            // Must exist before anything resolves an inode, because ExtInode finds its group's
            // inode table through this table and reads it through DataSpace.
            DescriptorsTable = new ExtGroupDescriptorsTable(this);

            // Root directory inode always is 2
            IClusterSpace directorySpace = new ExtClusterSpace(this, ROOT_DIRECTORY_INODE);
            ExtFileNameInfo fileNameInfo = ExtFileNameInfo.Create(this, 0, directorySpace, 0);
            __RootDirectory = new ExtDirectory(this, fileNameInfo);
            __Bitmap = new ExtBitmap(this);
            
            OccupiedSpace = new PartitionBitmapSpace(this);
        }

        public ulong FirstClusterSector => 0;
        public bool IsEncrypted => false;
        public bool IsUnlocked => true;
        public bool Cached
        {
            get => this.Space is CachedSpace;
            set
            {
                // Wraps Space at most once. Assigning false never removes an existing cache.
                if (value && !(this.Space is CachedSpace))
                {
                    this.Space = new CachedSpace(this.Space, 7, 128);
                }
            }
        }

        public bool SpaceForBootRecordDataSkipped => Superblock.SpaceForBootRecordDataSkipped;
        public ExtSuperblock Superblock { get; }

        public IFSDirectory RootDirectory => __RootDirectory;
        public IFSDirectory SystemDirectory => null;

        public IClusterSpace Space { get; private set; }
        public string FSTypeName => "Ext";
        public string PartitionLabel => __PartitionLabel;
        public string FSVersion => Superblock.CommonFields.s_rev_level + "." + Superblock.CommonFields.s_minor_rev_level;
        public bool IsFSCaseSensitive => true;
        public bool HardLinksSupported => true;
        public IPartitionOccupiedSpace OccupiedSpace { get; }
        public IFileSystemBitmap Bitmap => __Bitmap;
        public Encoding Encoding { get; set; }
        public Encoding DefaultEncoding { get; }

        /// <summary>
        /// Uses the same factor DataSpace uses to turn sectors into blocks.
        /// </summary>
        public ulong SectorsPerCluster => Superblock.BlockSize / ExtHelper.SECTOR_SIZE;

        public ExtGroupDescriptorsTable DescriptorsTable { get; }
        
        public IClusterSpace DataSpace { get; }

        public void Verify(VerifyLevel level)
        {
            // Verification is not available for ext, so every call throws.
            throw new NotSupportedException();
        }

        public bool IsDirectory(object descriptor)
        {
            return ((ExtDescriptor) descriptor).FileNameInfo.IsDirectory;
        }

        public IFsFile FileForDescriptor(object descriptor)
        {
            return FSObjectForDescriptor(descriptor);
        }

        public IFSDirectory DirectoryForDescriptor(object descriptor)
        {
            if (descriptor == null)
                throw new System.ArgumentNullException("ExtFileSystem.DirectoryForDescriptor.Object descriptor");

            // A descriptor of any other type fails this cast with InvalidCastException.
            ExtDescriptor extDescriptor = (ExtDescriptor)descriptor;

            // The root inode returns the single instance built in the constructor; any other inode
            // gets a new ExtDirectory on each call.
            if (extDescriptor.FileNameInfo.InodeNumber != ROOT_DIRECTORY_INODE)
            {
                return new ExtDirectory(this, extDescriptor.FileNameInfo);
            }

            return __RootDirectory;
        }

        public IFsFile FSObjectForDescriptor(object descriptor)
        {
            if (descriptor == null)
                throw new System.ArgumentNullException("ExtFileSystem.FSObjectForDescriptor.Object descriptor");

            ExtDescriptor extDescriptor = (ExtDescriptor)descriptor;

            // Builds a new ExtFile on every call, whether or not the inode is a directory.
            return new ExtFile(this, extDescriptor.FileNameInfo);
        }

        public IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory directory)
        {
            // Because the method uses yield, this null check runs only when enumeration begins,
            // not when the method is called.
            if (directory == null)
                throw new System.ArgumentNullException("ExtFileSystem.EnumDirContents.IFSDirectory directory");

            foreach (var item in directory.EnumDirContents(this, false))
                yield return item;
        }

        public bool IsRootDirDescriptor(object descriptor)
        {
            if (descriptor == null)
                throw new System.ArgumentNullException("ExtFileSystem.IsRooDescriptor.Object descriptor is null.");

            ExtDescriptor extDescriptor = (ExtDescriptor)descriptor;
            return extDescriptor.FileNameInfo.InodeNumber == __RootDirectory.FirstInodeNumber;
        }
        
        private IEnumerable<uint> GetMetadataBlocksForInode(ExtInode inode)
        {
                // For a symbolic link with no allocated blocks (i_blocks 0), nothing is returned.
                // Otherwise only i_block[0] is reported, as a single block.
                if (inode.IsLink)
                {
                    List<uint> blockNumbers = new List<uint>();
                    if (inode.InodeFields.i_blocks <= 0)
                        return blockNumbers;

                    var blockNumber = inode.InodeFields.i_block[0];
                    blockNumbers.Add(blockNumber);
                    return blockNumbers;
                }
                

                // The extents flag picks the reader: the extent tree is read from the inode's
                // i_block area, and other inodes go through the indirect-block tables.
                if (inode.IsUsingExtents)
                {
                    return ExtClusterSpace.GetExtentsBlocks(this, inode.InodeDataSegment);
                }
                else
                {
                    return ExtClusterSpace.GetIndirectBlocks(this, inode);
                }
        }
        
        /// <summary>
        /// Walks the directory's entry records block by block and yields the inode number of every
        /// entry that is in use. The walk stops at the last cluster of the space.
        /// </summary>
        private IEnumerable<uint> EnumContaingInodes(IClusterSpace directoryClusterSpace)
        {
            using (Segment buffer = new Segment(directoryClusterSpace.ClusterSize))
            {
                UInt64 blockStart = 0;
                uint i = 0;
                // Starting lasti different from i forces block 0 to be read on the first pass.
                // Later, any i++ triggers a read of the new block.
                uint lasti = 1;

                for (;;)
                {
                    if (lasti != i)
                    {
                        directoryClusterSpace.ReadClusters(i, 1, buffer);
                        lasti = i;
                    }

                    // An offset exactly at the block end is given an empty record, so the Length
                    // == 0 branch below moves on to the next block.
                    Int32 blockOfffset = (int) blockStart;
                    ExtEntryRecord entryRecord = blockOfffset == Superblock.BlockSize
                        ? default(ExtEntryRecord)
                        : ExtEntryRecord.Parse(buffer.Data, blockOfffset);

                    // A zero-length record ends the current block. Without this check the loop
                    // would never advance.
                    if (entryRecord.Length == 0)
                    {
                        if (i >= directoryClusterSpace.ClusterCount - 1)
                            break;
                        i++;
                        blockStart = 0;
                        continue;
                    }

                    // Entries with inode 0 are unused slots. They are stepped over and not
                    // yielded.
                    if (entryRecord.InodeNumber == 0)
                    {
                        // When the record reaches or passes the block end, the walk moves to the
                        // next block, carrying over any excess. With 4096-byte blocks, an entry at
                        // 4084 with length 12 gives i + 1 and blockStart 0.
                        if (blockStart + entryRecord.Length >= Superblock.BlockSize)
                        {
                            if (i >= directoryClusterSpace.ClusterCount - 1)
                                break;
                            i++;
                            blockStart = (blockStart + entryRecord.Length) - Superblock.BlockSize;
                        }
                        else
                        {
                            blockStart += entryRecord.Length;
                        }
                    }
                    else
                    {
                        if (blockStart + entryRecord.Length >= Superblock.BlockSize)
                        {
                            if (i >= directoryClusterSpace.ClusterCount - 1)
                                break;
                            i++;
                            blockStart = (blockStart + entryRecord.Length) - Superblock.BlockSize;

                            if (entryRecord.InodeNumber == 0)
                                continue;
                        }
                        else
                        {
                            blockStart += entryRecord.Length;
                        }

                        // Reached only for in-use entries, after blockStart has already moved past
                        // the record.
                        yield return entryRecord.InodeNumber;
                    }
                }
            }
        }

        /// <summary>
        /// Gathers the metadata for a directory and everything below it: the directory inode's own
        /// mapping blocks, its data extents, then for each listed inode either a recursive call
        /// (directories) or that inode's mapping blocks. Each single block becomes an Extent of
        /// length 1.
        /// </summary>
        private IEnumerable<Extent> GetDirectoryContentMetadata(ExtClusterSpace directoryClusterSpace)
        {
            List<Extent> metadataInfos = GetMetadataBlocksForInode(directoryClusterSpace.Inode)
                .Select(blockNumber => new Extent(0, blockNumber, 1))
                .ToList();
            metadataInfos.AddRange(directoryClusterSpace.ExtentList);

            // Skips the first two in-use entries, which in an ext directory are normally . and ..,
            // so the walk neither revisits the directory nor climbs to its parent.
            var containingInodes = EnumContaingInodes(directoryClusterSpace).Skip(2);
            var containedInodes = containingInodes.Select(inodeNumber => new ExtInode(this, inodeNumber));

            foreach (var inode in containedInodes)
            {
                if (inode.IsDirectory)
                    metadataInfos.AddRange(GetDirectoryContentMetadata(new ExtClusterSpace(inode)));
                else
                    metadataInfos.AddRange(GetMetadataBlocksForInode(inode)
                        .Select(blockNumber => new Extent(0, blockNumber, 1)));
            }

            return metadataInfos;
        }

        /// <summary>
        /// Lists, for every block group, its block bitmap block, its inode bitmap block and the
        /// full run of its inode table.
        /// </summary>
        public IEnumerable<Extent> GetBlockGroupsMetadata()
        {
            List<Extent> metadataInfos = new List<Extent>();
            for (int i = 0; i < DescriptorsTable.Count; i++)
            {
                var group = DescriptorsTable[i];
                metadataInfos.Add(new Extent(0, group.BlockBitmap, 1));
                metadataInfos.Add(new Extent(0, group.InodeBitmap, 1));
                
                // Inode table length in blocks, rounded up. For example, 8192 inodes per group ×
                // 256 bytes / 4096-byte blocks gives 512.
                uint inodeTableSize =
                    (uint) Math.Ceiling((double)
                            (Superblock.CommonFields.s_inodes_per_group
                             * Superblock.InodeSize)
                        / (double) Superblock.BlockSize);
                metadataInfos.Add(new Extent(0, group.InodeTable, inodeTableSize));
            }

            return metadataInfos;
        }

        /// <summary>
        /// Starts the recursive walk from the root inode, so only inodes reachable from the root
        /// through the directory tree are covered.
        /// </summary>
        public IEnumerable<Extent> GetContentMetadata()
        {
            return GetDirectoryContentMetadata(new ExtClusterSpace(this, ROOT_DIRECTORY_INODE));
        }
    }
}
