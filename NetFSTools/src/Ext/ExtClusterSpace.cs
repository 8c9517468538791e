using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Common;
using NetFSTools.Space;

namespace NetFSTools.Ext
{
    /// <summary>
    /// The data of one inode as a space of file system blocks: cluster n is logical block n of the
    /// inode. The map comes from the inode's extent tree or from its direct and indirect block
    /// pointers; holes (and uninitialized extents) read as zeros.
    /// </summary>
    public class ExtClusterSpace : IClusterSpace
    {
        private const ushort EXT4_EXT_MAGIC = 0xF30A;
        /// <summary>
        /// Header and entries of an extent tree node are 12 bytes each.
        /// </summary>
        private const int EXT4_EXT_ENTRY_SIZE = 12;
        /// <summary>
        /// An extent longer than this is uninitialized; its length is ee_len - 32768.
        /// </summary>
        private const ushort EXT_INIT_MAX_LEN = 32768;
        private const uint EXT_NDIR_BLOCKS = 12;
        /// <summary>
        /// A symbolic link target shorter than the 60 bytes of i_block is kept in i_block itself.
        /// </summary>
        private const uint FAST_SYMLINK_MAX_SIZE = 60;

        private readonly MappedClusterSpace __MappedClusterSpace;

        public ExtClusterSpace(ExtFileSystem fileSystem, uint inodeNumber)
            : this(new ExtInode(fileSystem, inodeNumber))
        {
        }

        public ExtClusterSpace(ExtInode inode)
        {
            Inode = inode ?? throw new ArgumentNullException($"ExtClusterSpace.ExtInode {inode}");
            ExtFileSystem fileSystem = inode.FileSystem;

            List<Extent> allocated = new List<Extent>();
            if (!(inode.IsLink && inode.InodeFields.i_size < FAST_SYMLINK_MAX_SIZE))
            {
                if (inode.IsUsingExtents)
                    WalkExtents(fileSystem, inode.InodeDataSegment, allocated, null);
                else
                    WalkIndirect(fileSystem, inode, allocated, null);
            }

            ulong size = inode.InodeFields.i_size;
            if (inode.IsRegularFile)
                size += (ulong)inode.InodeFields.i_dir_acl << 32;
            ulong blockCount = (size + fileSystem.Superblock.BlockSize - 1) / fileSystem.Superblock.BlockSize;

            // Logical blocks that no extent or pointer maps are holes.
            ExtentList extentList = new ExtentList();
            ulong nextBlock = 0;
            foreach (Extent extent in allocated)
            {
                if (extent.Vcn > nextBlock)
                    extentList.AddMapping(nextBlock, ExtentList.NONE_CLUSTER, extent.Vcn - nextBlock);
                extentList.AddMapping(extent);
                nextBlock = extent.Vcn + extent.Length;
            }
            if (blockCount > nextBlock)
                extentList.AddMapping(nextBlock, ExtentList.NONE_CLUSTER, blockCount - nextBlock);

            ExtentList = extentList;
            __MappedClusterSpace = new MappedClusterSpace(fileSystem.DataSpace, extentList);
        }

        public ExtInode Inode { get; }

        public ExtentList ExtentList { get; }

        public uint ClusterSize => __MappedClusterSpace.ClusterSize;

        public ulong ClusterCount => __MappedClusterSpace.ClusterCount;

        public void ReadClusters(ulong startCluster, uint clusterCount, Segment destination) =>
            __MappedClusterSpace.ReadClusters(startCluster, clusterCount, destination);

        public void WriteClusters(ulong startCluster, uint clusterCount, Segment dataToWrite) =>
            __MappedClusterSpace.WriteClusters(startCluster, clusterCount, dataToWrite);

        public long GetAbsoluteSector(long relativeSector) => __MappedClusterSpace.GetAbsoluteSector(relativeSector);

        /// <summary>
        /// The blocks that hold the extent tree below the inode (index and leaf nodes).
        /// </summary>
        public static IEnumerable<uint> GetExtentsBlocks(ExtFileSystem fileSystem, Segment inodeDataSegment)
        {
            List<uint> treeBlocks = new List<uint>();
            WalkExtents(fileSystem, inodeDataSegment, null, treeBlocks);
            return treeBlocks;
        }

        /// <summary>
        /// The single, double and triple indirect blocks of the inode.
        /// </summary>
        public static IEnumerable<uint> GetIndirectBlocks(ExtFileSystem fileSystem, ExtInode inode)
        {
            List<uint> indirectBlocks = new List<uint>();
            WalkIndirect(fileSystem, inode, null, indirectBlocks);
            return indirectBlocks;
        }

        private static void WalkExtents(ExtFileSystem fileSystem, Segment node, List<Extent> mapping, List<uint> treeBlocks)
        {
            Ext4ExtentHeader header = (Ext4ExtentHeader)Marshal.PtrToStructure(node.Data, typeof(Ext4ExtentHeader));
            if (header.EhMagic != EXT4_EXT_MAGIC || (ulong)(header.EhEntries + 1) * EXT4_EXT_ENTRY_SIZE > node.Size)
                throw new InvalidDataException("Invalid extent tree node.");

            for (int i = 1; i <= header.EhEntries; i++)
            {
                IntPtr entry = node.Data + i * EXT4_EXT_ENTRY_SIZE;
                if (header.EhDepth == 0)
                {
                    Ext4Extent extent = (Ext4Extent)Marshal.PtrToStructure(entry, typeof(Ext4Extent));
                    if (extent.EeLen > EXT_INIT_MAX_LEN)
                        mapping?.Add(new Extent(extent.EeBlock, ExtentList.NONE_CLUSTER, (ulong)(extent.EeLen - EXT_INIT_MAX_LEN)));
                    else
                        mapping?.Add(new Extent(extent.EeBlock, ((ulong)extent.EeStartHi << 32) | extent.EeStartLo, extent.EeLen));
                }
                else
                {
                    Ext4ExtentIdx index = (Ext4ExtentIdx)Marshal.PtrToStructure(entry, typeof(Ext4ExtentIdx));
                    ulong childBlock = ((ulong)index.EiLeafHi << 32) | index.EiLeafLo;
                    treeBlocks?.Add((uint)childBlock);

                    using (Segment child = new Segment(fileSystem.Superblock.BlockSize))
                    {
                        fileSystem.DataSpace.ReadClusters(childBlock, 1, child);
                        WalkExtents(fileSystem, child, mapping, treeBlocks);
                    }
                }
            }
        }

        private static void WalkIndirect(ExtFileSystem fileSystem, ExtInode inode, List<Extent> mapping, List<uint> indirectBlocks)
        {
            for (uint i = 0; i < EXT_NDIR_BLOCKS; i++)
            {
                uint block = inode.GetInodeDataBlock(i);
                if (block != 0)
                    mapping?.Add(new Extent(i, block, 1));
            }

            // i_block[12], [13] and [14] are the single, double and triple indirect blocks.
            ulong pointersPerBlock = fileSystem.Superblock.BlockSize / ExtHelper.SIZEOF_U32;
            ulong firstBlock = EXT_NDIR_BLOCKS;
            ulong span = pointersPerBlock;
            for (uint level = 1; level <= 3; level++)
            {
                WalkIndirectBlock(fileSystem, inode.GetInodeDataBlock(EXT_NDIR_BLOCKS - 1 + level), level, firstBlock, mapping, indirectBlocks);
                firstBlock += span;
                span *= pointersPerBlock;
            }
        }

        private static void WalkIndirectBlock(ExtFileSystem fileSystem, uint block, uint level, ulong firstBlock, List<Extent> mapping, List<uint> indirectBlocks)
        {
            if (block == 0)
                return;
            indirectBlocks?.Add(block);
            if (level == 1 && mapping == null)
                return;

            uint pointersPerBlock = fileSystem.Superblock.BlockSize / ExtHelper.SIZEOF_U32;
            ulong span = 1;
            for (uint i = 1; i < level; i++)
                span *= pointersPerBlock;

            using (Segment pointers = new Segment(fileSystem.Superblock.BlockSize))
            {
                fileSystem.DataSpace.ReadClusters(block, 1, pointers);
                for (uint i = 0; i < pointersPerBlock; i++)
                {
                    uint child = (uint)Marshal.ReadInt32(pointers.Data, (int)i * ExtHelper.SIZEOF_U32);
                    if (level > 1)
                        WalkIndirectBlock(fileSystem, child, level - 1, firstBlock + i * span, mapping, indirectBlocks);
                    else if (child != 0)
                        mapping.Add(new Extent(firstBlock + i, child, 1));
                }
            }
        }
    }
}
