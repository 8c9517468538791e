/*
 * Holds one group descriptor slot per block group and fills the slots on demand. On first access
 * to a group, the whole descriptor-table block containing it is read through DataSpace and every
 * descriptor in that block is parsed at once. The table must be created after the superblock,
 * because its size and descriptor width come from it.
 */
using System;
using Common;

namespace NetFSTools.Ext
{
    public class ExtGroupDescriptorsTable
    {
        private readonly ExtFileSystem             __FileSystem;
        private readonly ExtGroupDescriptor[]      __Table;
        private readonly bool                      __Use64BitDescriptors;

        public ExtGroupDescriptorsTable(ExtFileSystem fileSystem)
        {
            __FileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            
            // Group count is blocks divided by blocks per group, rounded up. For example,
            // 1,000,000 / 32768 gives 31.
            int groupsCount =
                (int) Math.Ceiling(
                (double)fileSystem.Superblock.CommonFields.s_blocks_count 
                / (double) fileSystem.Superblock.CommonFields.s_blocks_per_group);

            __Table = new ExtGroupDescriptor[groupsCount];
            
            __Use64BitDescriptors = __FileSystem.Superblock.GroupDescriptorSize == ExtConstants.EXT_64_BIT_GROUP_DESCRIPTOR_SIZE;
        }

        public int Count => __Table.Length;

        /// <summary>
        /// The uint cast also rejects negative indexes, since they become large unsigned values.
        /// </summary>
        public ExtGroupDescriptor this[int groupNumber]
        {
            get
            {
                if ((uint) groupNumber >= __Table.Length)
                    throw new IndexOutOfRangeException(nameof(groupNumber));
                
                return GetDescriptor(groupNumber);
            }
        }

        private ExtGroupDescriptor GetDescriptor(int groupNumber)
        {
            ExtGroupDescriptor descriptor = __Table[groupNumber];

            if (descriptor != null)
                return descriptor;

            Int16 gdtSize = __FileSystem.Superblock.GroupDescriptorSize;
            int descriptorsPerBlockCount = (int) __FileSystem.Superblock.BlockSize / gdtSize;

            // The descriptor table starts in the block after the one that holds the superblock, so
            // its location follows s_first_data_block.
            UInt32 gdtOffset = __FileSystem.Superblock.CommonFields.s_first_data_block + 1;

            // With 4096-byte blocks and 32-byte descriptors there are 128 per block. Group 200
            // gives needBlock 1 and firstInBlock 128, and slots 128 to 255 are filled from that
            // block.
            int needBlock = groupNumber / descriptorsPerBlockCount;
            int firstInBlock = descriptorsPerBlockCount * needBlock;
            using (Segment segment = new Segment(__FileSystem.Superblock.BlockSize))
            {
                __FileSystem.DataSpace.ReadClusters((ulong) needBlock + gdtOffset, 1, segment);

                // The last table block may hold fewer groups than fit in it, so parsing stops at
                // the end of the table.
                int count = __Table.Length - firstInBlock;
                if (count < descriptorsPerBlockCount)
                    descriptorsPerBlockCount = count;
                
                for (int i = 0; i < descriptorsPerBlockCount; i++)
                {
                    __Table[i + firstInBlock] =
                        ExtGroupDescriptor.Parse(segment.Data + (i * gdtSize), __Use64BitDescriptors);
                }
            }

            return __Table[groupNumber];
        }
    }
}
