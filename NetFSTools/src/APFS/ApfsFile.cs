/*
 * Represents a regular APFS file and maps its contents to disk blocks. GetUsedClusters walks the
 * file's extent records from logical offset 0, in the volume's extent tree for sealed volumes or
 * the root tree otherwise. It builds an extent list carrying a crypto id per extent.
 * EnumDataStreams wraps that list in ApfsFileClusterSpace and a ClusterLinearizer sized to the
 * file, and the file exposes one name and one stream.
 */
using System.Collections.Generic;
using System.Linq;
using NetFSTools.APFS.BTree;
using NetFSTools.APFS.DataStructures;
using NetFSTools.APFS.DataStructures.Native;
using Common;

namespace NetFSTools.APFS
{
    public class ApfsFile : ApfsEntry, IFsFile
    {
        // ReSharper disable once InconsistentNaming
        private readonly IEnumerable<IFileNameInfo> __FileName;
        /// <summary>
        /// Keeps the low 56 bits of an extent's length-and-flags field as its byte length; the top
        /// byte is dropped.
        /// </summary>
        private const long J_FILE_EXTENT_LEN_MASK = 0x00ffffffffffffff;

        /// <summary>
        /// Guards the lazy creation of the cached linear space.
        /// </summary>
        private object __StreamLock = new();

        // ReSharper disable once InconsistentNaming
        private ILinearSpace __LinearSpace;

        public ApfsFile(ApfsVolume volume, ApfsFileNameInfo fileNameInfo)
            : base(volume, fileNameInfo)
        {
            __FileName = Enumerable.Repeat(__FileNameInfo, 1);
        }

        public object Descriptor => __Inode;

        public object Identifier => Descriptor;

        public string SymbolicLink => null;

        /// <summary>
        /// Because the lock surrounds the yield, it stays held from the first MoveNext until the
        /// enumeration moves on or is disposed; the stream is built once and reused.
        /// </summary>
        public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace space)
        {
            lock (__StreamLock)
            {
                // ReSharper disable once ConvertIfStatementToNullCoalescingAssignment
                if (__LinearSpace == null)
                {
                    __LinearSpace = new ClusterLinearizer(new ApfsFileClusterSpace(Volume, GetUsedClusters(null)),
                                                          __FileNameInfo.FileSize);
                }

                yield return __LinearSpace;
            }
        }

        public IEnumerable<IFileNameInfo> EnumFileNames()
        {
            return __FileName;
        }

        public ExtentList GetMetadataClusters()
        {
            throw new System.NotImplementedException();
        }

        public ExtentList GetMetadataSectors(ulong startSector)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Each pass looks up the extent covering position, takes the part of it from position to
        /// the end of the extent or of the file, and maps it from the file's cluster at position. A
        /// lookup with no value throws PartitionException; abortHelper is not used.
        /// </summary>
        public ExtentList GetUsedClusters(FSFileAbortToken abortHelper)
        {
            var position          = (ulong) 0;
            var retval            = new ExtentList();
            var remainingFileSize = __FileNameInfo.FileSize;
            var blkSize           = Volume.Container.BlockSize;

            while (remainingFileSize > 0)
            {
                // The file is need to be opened from the first extent
                IApfsFileExtentBTreeKey key;
                ApfsBTreeEntry          node;

                if (Volume.IsSealed)
                {
                    key  = new ApfsBTreeFileExtentKey(__FileNameInfo.ApfsInode.InodeStruct.ObjectId, position);
                    node = Volume.ApfsFileExtentTree.Lookup<APFS_ExtentFileValue>(key, false);
                }
                else
                {
                    key  = new ApfsFileExtentKey(__FileNameInfo.ApfsInode.InodeStruct.ObjectId, position);
                    node = Volume.RootDirBTree.Lookup<APFS_ExtentFileValue>(key, false);
                }

                if (node.Val == null)
                {
                    throw new PartitionException("ApfsFile: Init dataStream");
                }

                var fileKey       = (key.Parse(node.Key) as IApfsFileExtentBTreeKey);
                var extentValue   = key.ParseValue(node.Val);
                // The found key's logical address may lie below position, so this is how far into
                // the extent the read starts.
                var currentOffset = position      - fileKey.LogicalAddress;
                var fileExtentLen = extentValue.LengthAndFlags & J_FILE_EXTENT_LEN_MASK;
                var currPBN       = extentValue.PhysicalBlockNumber;
                var cryptoId      = extentValue.CryptoId;
                var length        = remainingFileSize;

                // With 4096-byte blocks, a 10000-byte file and an 8192-byte first extent at 0, the
                // first pass takes 8192 bytes and the next starts at 8192 with 1808 left.
                if (currentOffset + length > fileExtentLen)
                {
                    length = fileExtentLen - currentOffset;
                }

                // The values are unsigned, so this catches a zero length, where position sits at
                // the extent's end, and stops instead of looping forever.
                if (length <= 0)
                {
                    break;
                }

                var leftmostClust = position / blkSize;
                var wholeClusters = length / blkSize;

                if (currPBN != 0)
                {
                    var blockOffset = currentOffset / blkSize;
                    // Physical block and crypto id both move past the whole blocks skipped inside
                    // the extent; the block count rounds a partial block up, so 5000 bytes gives
                    // 2.
                    retval.AddMapping(new ApfsExtent(cryptoId + blockOffset, leftmostClust, currPBN + blockOffset, (length % blkSize == 0) ? wholeClusters : wholeClusters + 1));
                }
                else
                {
                    // A physical block of 0 marks a hole, mapped to NONE_CLUSTER with crypto id 0.
                    retval.AddMapping(new ApfsExtent(0, leftmostClust, ExtentList.NONE_CLUSTER, (length % blkSize == 0) ? wholeClusters : wholeClusters + 1));
                }

                position            += length;
                remainingFileSize   -= length;
            }

            return retval;
        }
    }
}
