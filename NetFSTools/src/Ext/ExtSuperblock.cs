/*
 * Locates and decodes the ext superblock. The constructor that takes a space tries two positions,
 * validates the magic, block size, inode size and descriptor size, and records which position
 * matched. The Segment constructor decodes without checks. Block size is derived from the log
 * field, and inode size falls back to the old fixed size when the extended field is zero.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.Ext
{
    public class ExtSuperblock
    {
        private ExtSuperblockFields __CommonFields;
        private ExtSuperblockExtendedFields __ExtendedFields;
        private uint __BlockSize;
        private bool __SpaceForBootRecordDataSkipped;
        public short GroupDescriptorSize { get; private set; }

        public ExtSuperblock(IClusterSpace space)
        {
            if(space == null)
                throw new ArgumentNullException($"{nameof(ExtSuperblock)}.{nameof(IClusterSpace)} {space} is null");

            Segment segment = new Segment(1024);
            Segment dataAtStart = new Segment(1024);
            Segment dataAfterBootRecord = new Segment(1024);

            // The later position, clusters 2 and 3, is checked first. Clusters 0 and 1 are the
            // fallback, and a match there sets SpaceForBootRecordDataSkipped.
            space.ReadClusters(2, 2, dataAfterBootRecord);
            space.ReadClusters(0, 2, dataAtStart);

            ExtSuperblockFields fieldsAfterBootRecord =
                (ExtSuperblockFields)Marshal.PtrToStructure(dataAfterBootRecord.Data, typeof(ExtSuperblockFields));

            ExtSuperblockFields fieldsAtStart =
                (ExtSuperblockFields)Marshal.PtrToStructure(dataAtStart.Data, typeof(ExtSuperblockFields));

            if (ExtBootSector.IsExtBootSector(fieldsAfterBootRecord))
            {
                segment = dataAfterBootRecord;
                __CommonFields = fieldsAfterBootRecord;
                __SpaceForBootRecordDataSkipped = false;
            }
            else if (ExtBootSector.IsExtBootSector(fieldsAtStart))
            {
                segment = dataAtStart;
                __CommonFields = fieldsAtStart;
                __SpaceForBootRecordDataSkipped = true;
            }
            else
            {
                throw new Exception(Str.Get("extSuperBlock_FileSystemNotValid"));
            }

            // Block sizes range from 1 KiB to 64 KiB.
            if (__CommonFields.s_log_block_size > 6)
                throw new Exception(Str.Get("extSuperBlock_FileSystemNotValid"));

            Int64 ptr = ((Int64)segment.Data + 84);
            // Block size is 1024 shifted by the log field. For example, 2 gives 4096, and the cap
            // of 6 gives 65536.
            __BlockSize = 1024U << (Int32)(__CommonFields.s_log_block_size);
            // Byte 84 is where the ext dynamic-revision superblock fields begin.
            __ExtendedFields =
                (ExtSuperblockExtendedFields)Marshal.PtrToStructure(new IntPtr(ptr), typeof(ExtSuperblockExtendedFields));

            ushort inodeSize = InodeSize;
            // Inode size must lie between the old fixed size and the block size and be a power of
            // two. 256 & 255 is 0 and passes; 300 & 299 is nonzero and fails.
            if (inodeSize < ExtConstants.EXT2_GOOD_OLD_INODE_SIZE || inodeSize > __BlockSize || (inodeSize & (inodeSize - 1)) != 0)
                throw new Exception(Str.Get("extSuperBlock_FileSystemNotValid"));

            // Descriptors are 32 bytes unless the filesystem is dynamic-revision with the 64-bit
            // feature. Only then is the stored size read, and it must lie between 32 and the block
            // size.
            GroupDescriptorSize = 32;
            if (RevisionLevel == ExtConstants.EXT2_DYNAMIC_REV && (ExtendedFields.s_feature_incompat & ExtConstants.EXT4_FEATURE_INCOMPAT_64_BIT) == ExtConstants.EXT4_FEATURE_INCOMPAT_64_BIT)
            {
                // s_desc_size contains the size of each group descriptor in bytes.
                GroupDescriptorSize = Marshal.ReadInt16(segment.Data, 254);

                if (GroupDescriptorSize < 32 || GroupDescriptorSize > __BlockSize)
                    throw new Exception(Str.Get("extSuperBlock_FileSystemNotValid"));
            }
        }
        
        public bool SpaceForBootRecordDataSkipped => __SpaceForBootRecordDataSkipped;
        /// <summary>
        /// Decodes an already-loaded superblock without any validation. GroupDescriptorSize stays 0
        /// and SpaceForBootRecordDataSkipped stays false.
        /// </summary>
        public ExtSuperblock(Segment data)
        {
            __CommonFields =
                (ExtSuperblockFields)
                Marshal.PtrToStructure(data.Data, typeof(ExtSuperblockFields));

            Int64 ptr = ((Int64)data.Data + 84);
            __BlockSize = 1024U << (Int32)(__CommonFields.s_log_block_size);
            __ExtendedFields =
                (ExtSuperblockExtendedFields)Marshal.PtrToStructure(new IntPtr(ptr), typeof(ExtSuperblockExtendedFields));
        }
        
        public ExtSuperblockFields CommonFields                 => __CommonFields;
        public ExtSuperblockExtendedFields ExtendedFields       => __ExtendedFields;
        
        public uint RevisionLevel                               => CommonFields.s_rev_level;
        public ushort InodeSize
        {
            get
            {
                if (__ExtendedFields.s_inode_size != 0)
                    return __ExtendedFields.s_inode_size;

                return ExtConstants.EXT2_GOOD_OLD_INODE_SIZE;
            }
        }
        public UInt32 BlockSize                                 => __BlockSize;
    }
}
