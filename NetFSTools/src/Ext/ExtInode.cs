/*
 * Reads one inode from its group's inode table. The 1-based inode number is turned into a group, a
 * block inside that group's table, and a byte offset inside that block. That block is read through
 * DataSpace. The fixed fields are marshalled into ExtInodeFields, and the rest of the record,
 * starting at the i_block area, is copied into its own Segment. The mode and flag tests then
 * classify the inode.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.Ext
{
    public class ExtInode
    {
        private const int LINUX_EXT2_S_IFMT = 0xF000;
        private const int LINUX_EXT2_S_IFLINK = 0xA000;
        private const int LINUX_EXT2_S_IFBLK = 0x6000;
        private const int LINUX_EXT2_S_IFCHR = 0x2000;
        private const int LINUX_EXT2_S_IFREG = 0x8000;
        private const int LINUX_EXT2_S_IFDIR = 0x4000;
        private const int LINUX_EXT2_S_IFSOCK = 0xC000;
        private const uint EXT4_EXTENTS_FL = 0x80000;

        private          ExtInodeFields __InodeFields;
        private          ExtFileSystem  __FileSystem;
        private          Segment        __InodeBlockSegment;
        
        public ExtInode(ExtFileSystem fileSystem, uint inodeNumber)
        {
            // Inode numbers start at 1, and the constructor accepts only 2 and above.
            if (inodeNumber < 2)
                throw new ArgumentException($"{nameof(ExtInode)}.uint cannot be less than 2.");

            __FileSystem = fileSystem ?? throw new ArgumentNullException($"{nameof(ExtInode)}.{nameof(ExtFileSystem)} {fileSystem} is null.");

            // For inode 8210 with 8192 inodes per group: index 8209, group 1, position 17 in that
            // group.
            uint group = (inodeNumber - 1) / __FileSystem.Superblock.CommonFields.s_inodes_per_group;
            ulong inodeTable = __FileSystem.DescriptorsTable[(int) group].InodeTable;

            // With 256-byte inodes and 4096-byte blocks, position 17 falls in block 17 × 256 /
            // 4096 = 1 of the table.
            uint blockInGroup = ((inodeNumber - 1) % __FileSystem.Superblock.CommonFields.s_inodes_per_group
                                 * __FileSystem.Superblock.InodeSize) / __FileSystem.Superblock.BlockSize;

            uint inodesPerBlock = __FileSystem.Superblock.BlockSize / __FileSystem.Superblock.InodeSize;
            // Uses the global index modulo inodes per block. This matches the position within the
            // group only when inodes per group is a multiple of inodes per block. In the example,
            // 8209 % 16 = 1 gives offset 256.
            uint inodeOffsetInBlock = (inodeNumber - 1) % inodesPerBlock * __FileSystem.Superblock.InodeSize;
            
            using (Segment buffer = new Segment(__FileSystem.Superblock.BlockSize))
            {
                __FileSystem.DataSpace.ReadClusters(inodeTable + blockInGroup, 1, buffer);

                __InodeFields = 
                    (ExtInodeFields) Marshal.PtrToStructure(IntPtr.Add(buffer.Data, (Int32) inodeOffsetInBlock), 
                        typeof(ExtInodeFields));

                // Byte 40 of an ext inode is where i_block begins, so this segment starts with the
                // block map or extent tree root that ExtFileSystem hands to the extent reader.
                __InodeBlockSegment = new Segment(__FileSystem.Superblock.InodeSize - 40);
                __InodeBlockSegment.FillFrom(buffer, 40 + inodeOffsetInBlock, 0, (uint) __InodeBlockSegment.Size);
            }
        }

        /// <summary>
        /// Each type test masks the file-type bits of i_mode and compares them with one type value.
        /// </summary>
        public bool IsLink => (__InodeFields.i_mode & LINUX_EXT2_S_IFMT) == LINUX_EXT2_S_IFLINK;
        public bool IsBlockDevice => (__InodeFields.i_mode & LINUX_EXT2_S_IFMT) == LINUX_EXT2_S_IFBLK;
        public bool IsCharacterDevice => (__InodeFields.i_mode & LINUX_EXT2_S_IFMT) == LINUX_EXT2_S_IFCHR;
        public bool IsRegularFile => (__InodeFields.i_mode & LINUX_EXT2_S_IFMT) == LINUX_EXT2_S_IFREG;
        public bool IsDirectory => !(IsBlockDevice || IsCharacterDevice || IsSocket) 
                                   && (__InodeFields.i_mode & LINUX_EXT2_S_IFMT) == LINUX_EXT2_S_IFDIR;
        public bool IsSocket => (__InodeFields.i_mode & LINUX_EXT2_S_IFMT) == LINUX_EXT2_S_IFSOCK;
        public bool IsUsingExtents => (__InodeFields.i_flags & EXT4_EXTENTS_FL) == EXT4_EXTENTS_FL;
        public ExtFileSystem FileSystem => __FileSystem;
        public ExtInodeFields InodeFields => __InodeFields;
        public uint GetInodeDataBlock(uint number)
        {
            // Accepts indexes 0 through 14, the 15 i_block slots.
            if (number < 0 || number > 14)
                throw new ArgumentException($"{nameof(ExtInode)}.{nameof(GetInodeDataBlock)}.uint should be in range from 0 to 11.");
            
            return __InodeFields.i_block[number];
        }

        public Segment InodeDataSegment => __InodeBlockSegment;
    }
}
