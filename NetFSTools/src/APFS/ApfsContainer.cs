/*
 * Presents an APFS container as a read-only cluster space whose clusters are container blocks,
 * read through a byte-addressed view of the disk. Create reads the superblock and builds the
 * instance. The constructor then finds the space manager through the checkpoint map and builds the
 * allocation bitmap and the object-map B-tree for the superblock's transaction. It sets up a key
 * manager only when a keylocker range exists. Volumes are resolved from the superblock's
 * file-system object ids through that object map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NetFSTools.APFS.DataStructures;
using NetFSTools.APFS.DataStructures.Native;
using NetFSTools.APFS.Exception;
using Common;
using NetFSTools.Space;

namespace NetFSTools.APFS
{
    // ReSharper disable once InconsistentNaming
    public class ApfsContainer : IClusterSpace
    {
        /// <summary>
        /// Sector size of the underlying space; SectorsPerBlock divides the block size by it.
        /// </summary>
        private readonly ulong                 __DiskSectorSize;
        private readonly APFS_Superblock       __Superblock;
        private readonly KeyManager            __KeyManager;
        /// <summary>
        /// Disk view produced by Create; every block and byte read goes through it.
        /// </summary>
        private readonly ILinearSpace          __DiskSpace;
        private readonly uint                  __BlockSize;
        private readonly ApfsNodeMapperBTree   __NodeMapperBTree;
        private readonly ApfsBitmap            __Bitmap;

        /// <summary>
        /// __BlockSize and __DiskSpace must be set before FindMainspaceman and the objects built
        /// after it, because they read blocks through this instance.
        /// </summary>
        private ApfsContainer(APFS_Superblock superblock,
                              ILinearSpace    diskSpace,
                              ulong           sectorSize,
                              ulong           startingSector,
                              ulong           sectorCount,
                              string          containerName)
        {
            StartSector   = startingSector;
            SectorCount   = sectorCount;
            ContainerName = containerName;
            __DiskSectorSize = sectorSize;
            __Superblock     = superblock;
            __BlockSize      = superblock.BlockSize;
            __DiskSpace      = diskSpace;

            var spacemanTuple = FindMainspaceman();
            var spaceman      = new ApfsSpaceman(spacemanTuple.Item1, spacemanTuple.Item2, this);
            __Bitmap = new ApfsBitmap(this, spaceman);

            // Object map rooted at OmapOid, queried at the superblock's transaction id.
            __NodeMapperBTree = new ApfsNodeMapperBTree(__Superblock.OmapOid, __Superblock.Header.Xid, this);

            // Both start and count must be positive; otherwise __KeyManager stays null and
            // GetVolumeKey throws.
            if (superblock.KeylockerStart > 0 && superblock.KeylockerBlockCount > 0)
            {
                __KeyManager = new KeyManager(this, superblock.Uuid, superblock.KeylockerStart, (ulong) superblock.KeylockerBlockCount);
            }
        }

        private Tuple<APFS_Spaceman, Segment> FindMainspaceman()
        {
            var spacemanSegment = new Segment(__Superblock.BlockSize);
            // The checkpoint map starts at the current descriptor index inside the descriptor area
            // and covers XpDescLength - 1 blocks; the space manager's physical address is looked
            // up there by SpacemanOid.
            var checkPointMap   = new CheckPointMap(this, __Superblock.XpDescBase + __Superblock.XpDescIndex, __Superblock.XpDescLength - 1);
            var spacemanHeader  = checkPointMap.Lookup(__Superblock.SpacemanOid);
            // The raw block is kept and handed to ApfsSpaceman along with the parsed header.
            ReadBlocks(spacemanHeader.Paddr, spacemanSegment, 1);
            return new Tuple<APFS_Spaceman, Segment>(Marshal.PtrToStructure<APFS_Spaceman>(spacemanSegment.Data), spacemanSegment);
        }

        internal uint BlockSize => __BlockSize;

        public IFileSystemBitmap Bitmap => __Bitmap;

        public uint ClusterSize => __Superblock.BlockSize;

        /// <summary>
        /// With 4096-byte blocks over 512-byte sectors this gives 8.
        /// </summary>
        internal ulong SectorsPerBlock => ClusterSize / __DiskSectorSize;

        public ulong ClusterCount => __Superblock.BlockCount;

        public APFS_UUID ApfsGuid => __Superblock.Uuid;

        public ulong StartSector { get; }

        public ulong SectorCount { get; }

        public string ContainerName { get; set; }

        public ulong Size => ClusterCount * ClusterSize;

        public uint MaxFileSystems => __Superblock.MaxFileSystems;

        /// <summary>
        /// Returns null instead of throwing when the superblock cannot be read. boundedSpace
        /// supplies the sector size, and diskProxy becomes the container's disk view.
        /// </summary>
        public static ApfsContainer Create(IClusterSpace space, ulong startingSector, ulong sectorCount, string containerName)
        {
            APFS_Superblock           superblock;
            BoundedClusterSpace       boundedSpace;
            ClusterLinearizer         diskProxy;

            try
            {
                superblock = ApfsHelper.ReadSuperblock(space, startingSector, sectorCount, out boundedSpace, out diskProxy);
            }
            catch (ApfsException)
            {
                return null;
            }

            return new ApfsContainer(superblock, diskProxy, boundedSpace.ClusterSize, startingSector, sectorCount, containerName);
        }

        /// <summary>
        /// Returns false both for an out-of-range block and for a checksum mismatch, without
        /// telling the caller which.
        /// </summary>
        public bool ReadAndVerifyHeaderBlock(ulong blockId, Segment data)
        {
            if (!ReadBlocks(blockId, data, 1))
            {
                return false;
            }

            if (!ApfsHelper.VerifyBlock(data))
            {
                return false;
            }

            return true;
        }

        public bool ReadBlocks(ulong blockId, Segment data, ulong blockCount = 1)
        {
            // Requests whose end passes BlockCount + 1 return false instead of throwing, unlike
            // ReadClusters.
            if (blockId + blockCount > (__Superblock.BlockCount + 1))
            {
                return false;
            }

            var diskOffset = BlockSize * blockId;
            var byteCount  = (uint) (BlockSize * blockCount);
            __DiskSpace.ReadData(diskOffset, byteCount, data);
            return true;
        }

        public void ReadData(ulong startPos, uint byteCount, Segment destination) {
            __DiskSpace.ReadData(startPos, byteCount, destination);
        }

        public IEnumerable<ApfsVolume> Volumes()
        {
            // Enumeration is lazy; each nonzero object id is mapped to a volume only when reached,
            // and an id the object map resolves to block 0 throws ApfsValidationException at that
            // point.
            return __Superblock.FsOid.Where(id => id != 0).Select(GetVolume);
        }

        private ApfsVolume GetVolume(ulong nodeId)
        {
            // Resolves the volume's virtual id through the object map at the container's
            // transaction id.
            var nodeInfo = __NodeMapperBTree.GetBlockId(nodeId, __Superblock.Header.Xid);

            // The partition is not in use
            if (nodeInfo.BId == 0)
            {
                throw new ApfsValidationException();
            }

            return new ApfsVolume(this, nodeInfo.BId, StartSector, SectorCount);
        }

        public ApfsVolume GetVolume(int index)
        {
            // Indices at or past MaxFileSystems throw ApfsException, which CheckVolumes reports; a
            // zero id throws ApfsValidationException, which CheckVolumes treats as an unused slot.
            if (index >= __Superblock.MaxFileSystems)
            {
                throw new ApfsException("Partition index out of range.");
            }

            var nodeId = __Superblock.FsOid[index];

            if (nodeId == 0)
            {
                throw new ApfsValidationException();
            }

            return GetVolume(nodeId);
        }

        /// <summary>
        /// Without a keylocker range no key manager exists, so key requests fail here.
        /// </summary>
        internal byte[] GetVolumeKey(APFS_UUID volumeGuid, byte[] password)
        {
            if (__KeyManager == null)
            {
                throw new ApfsException();
            }

            return __KeyManager.GetVolumeKey(volumeGuid, password);
        }
        
        internal byte[] GetPasswordHint(APFS_UUID volumeUuid)
        {
            // Any failure, including a null key manager, yields an empty array instead of an
            // exception.
            try
            {
                return __KeyManager.GetPasswordHint(volumeUuid);
            }
            catch (System.Exception)
            {
                return Array.Empty<byte>();
            }
        }

        public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination)
        {
            // The limit here is exactly BlockCount and a breach throws SpaceIOException; with 100
            // blocks, cluster 99 alone is readable but 99 plus 2 clusters is not.
            if (startCluster + clusterCount > __Superblock.BlockCount)
            {
                throw new SpaceIOException(startCluster, clusterCount, -1);
            }

            var diskOffset = BlockSize * startCluster;
            var byteCount  = BlockSize * clusterCount;
            __DiskSpace.ReadData(diskOffset, byteCount, destination);
        }

        public void WriteClusters(ulong startCluster, uint clusterCount, Segment dataToWrite)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The relative value is scaled by ClusterSize into a byte offset, and whatever
        /// GetAbsoluteByte returns for it is passed back.
        /// </summary>
        public long GetAbsoluteSector(long relativeSector)
        {
            return __DiskSpace.GetAbsoluteByte(relativeSector * ClusterSize);
        }
    }
}
