/*
 * Mounts an XFS filesystem found on a region of a disk space and exposes it through IFileSystem.
 * The constructor bounds the disk to the partition and reads the superblock from its first
 * cluster. It then builds an XFSClusterSpace from the superblock and loads the root inode. Last,
 * it creates the root directory and the free-space manager. The order matters because each step
 * uses the one before it. Descriptors handed to the other members are XFSFileNameInfo objects,
 * which FileForDescriptor and DirectoryForDescriptor cast directly.
 */
using System;
using System.Collections.Generic;
using System.Text;

using NetFSTools.HFS.Utils;

using Common;

using NetFSTools.Space;
using NetFSTools.XFS.INode;

namespace NetFSTools.XFS.FileSystem
{
    public class XFSFileSystem : IFileSystem
    {
        public ulong StartSector { get; }
        public ulong SectorCount { get; }

        public IFSDirectory RootDirectory { get; }
        public IFSDirectory SystemDirectory => null;
        public IClusterSpace Space { get; }
        public string FSTypeName => "XFS";

        public string PartitionLabel { get; }

        public string FSVersion
        {
            get
            {
                return RootInode.Superblock.ParsedFileSystemVersion.ToString();
            }
        }
        public bool IsFSCaseSensitive { get; }
        public bool HardLinksSupported { get; }

        public ulong SectorsPerCluster { get; }

        public ulong FirstClusterSector => 0;

        public Encoding Encoding { get; set; }
        public Encoding DefaultEncoding => Encoding.UTF8;

        public bool Cached { get; set; }
        public bool IsEncrypted => false;
        public bool IsUnlocked => true;

        public IPartitionOccupiedSpace OccupiedSpace { get; }

        public XFSClusterSpace XFSSpace { get; }

        public XFSSuperblock Superblock { get; }

        public XFSInode RootInode { get; }

        public XFSFreeSpaceManagement FreeSpaceManagement { get; }

        /// <summary>
        /// Returns partition data space, can be used to write data below or above virtual filesystem boundaries.
        /// </summary>
        public IClusterSpace DataSpace => Space;

        public XFSFileSystem(IClusterSpace diskSpace, ulong startSector, ulong sectorCount)
        {
            // Start and count are applied as clusters of diskSpace; a range past the disk's
            // cluster count, or a zero count, throws InvalidOperationException.
            BoundedClusterSpace space = new BoundedClusterSpace(diskSpace, startSector, sectorCount);
            // The buffer is one diskSpace cluster and is cut to its first 512 bytes when larger;
            // for example, a 4096-byte cluster is sliced to 512 before marshaling.
            Segment superBlockBuffer = new Segment(diskSpace.ClusterSize);
            space.ReadClusters(0, 1, superBlockBuffer);
            if (superBlockBuffer.Size > 512)
            {
                superBlockBuffer = superBlockBuffer.Slice(0, 512);
            }

            StartSector = startSector;
            SectorCount = sectorCount;
            Encoding = DefaultEncoding;

            // The superblock must be parsed before XFSClusterSpace, which is built from it, and
            // before the root inode, whose number it supplies.
            Superblock = (XFSSuperblock)CustomMarshaler.PtrToStructure(superBlockBuffer, typeof(XFSSuperblock));
            XFSSpace = new XFSClusterSpace(space, Superblock);
            Space = XFSSpace;
            RootInode = new XFSInode(XFSSpace, Superblock.RootInode);

            // The name is decoded with the default encoding assigned just above, and trailing NUL
            // padding is trimmed.
            PartitionLabel = Encoding.GetString(Superblock.FileSystemName).TrimEnd('\0');
            SectorsPerCluster = (ulong)XFSSpace.GetSectorsPerBlock();

            RootDirectory = new XFSDirectory(this, new XFSFileNameInfo(Str.Get("FileRecovery_FSEntry_RootDirectory"), RootInode));

            // The free-space manager receives the partition's StartSector as well as the space,
            // and the same object also serves as OccupiedSpace.
            FreeSpaceManagement = XFSFreeSpaceManagement.Create(XFSSpace, StartSector);
            OccupiedSpace = FreeSpaceManagement;
        }

        public void Verify(VerifyLevel level)
        {
            throw new NotSupportedException();
        }

        public bool IsDirectory(object descriptor)
        {
            // Any descriptor that is not an XFSFileNameInfo, null included, counts as not a
            // directory.
            return descriptor is XFSFileNameInfo { IsDirectory: true };
        }

        public IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory directory)
        {
            return directory.EnumDirContents(this, false);
        }

        public IFsFile FileForDescriptor(object descriptor)
        {
            if (descriptor == null)
            {
                throw new ArgumentNullException("XFSFileSystem.FileForDescriptor.Object descriptor");
            }

            return new XFSFile(this, (XFSFileNameInfo)descriptor);
        }

        public IFSDirectory DirectoryForDescriptor(object descriptor)
        {
            if (descriptor == null)
            {
                throw new ArgumentNullException("XFSFileSystem.DirectoryForDescriptor.Object descriptor");
            }

            return new XFSDirectory(this, (XFSFileNameInfo)descriptor);
        }

        public bool IsRootDirDescriptor(object descriptor)
        {
            if (descriptor == null)
            {
                throw new ArgumentNullException("XFSFileSystem.DirectoryForDescriptor.Object descriptor");
            }

            // The root is matched by inode number rather than object identity, so a separately
            // built info for the root inode also matches; descriptors of other types return false.
            return descriptor is XFSFileNameInfo fileNameInfo
                && fileNameInfo.Inode.InodeNumber == RootInode.InodeNumber;
        }
    }
}
