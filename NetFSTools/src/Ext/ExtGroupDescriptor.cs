/*
 * Parses one block group descriptor from raw memory. The 32-byte base layout holds the low halves
 * of each field. When 64-bit descriptors are in use, the high halves are read from offset 32 and
 * merged in with shifts. Only the bitmap and inode table block numbers are exposed.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.Ext
{
    public class ExtGroupDescriptor
    {
        /// <summary>
        /// Block and table locations are 64-bit because the 64-bit layout supplies a high 32-bit
        /// half for each one.
        /// </summary>
        private ulong __BgBlockBitmap;
        private ulong __BgInodeBitmap;
        private ulong __BgInodeTable;
        private uint __BgFreeBlocksCount;
        private uint __BgFreeInodesCount;
        private uint __BgUsedDirsCount;
        private ushort __BgFlags;
        
        private ExtGroupDescriptor(){}

        public ulong BlockBitmap => __BgBlockBitmap;
        public ulong InodeBitmap => __BgInodeBitmap;
        public ulong InodeTable => __BgInodeTable;
        

        public static ExtGroupDescriptor Parse(nint data, bool use64BitDescriptor)
        {
            ExtGroupDescriptor descriptor = new ExtGroupDescriptor();

            int offset = 0;
            // The cast to uint before widening keeps a value with its top bit set from
            // sign-extending into the upper 32 bits.
            descriptor.__BgBlockBitmap |= (uint) Marshal.ReadInt32(data + offset);
            offset += 4;
            descriptor.__BgInodeBitmap |= (uint) Marshal.ReadInt32(data + offset);
            offset += 4;
            descriptor.__BgInodeTable  |= (uint) Marshal.ReadInt32(data + offset);
            offset += 4;
            // The three counts and the flags are 16-bit fields at offsets 12, 14, 16 and 18 of the
            // base layout.
            descriptor.__BgFreeBlocksCount |= (ushort) Marshal.ReadInt16(data + offset);
            offset += 2;
            descriptor.__BgFreeInodesCount |= (ushort) Marshal.ReadInt16(data + offset);
            offset += 2;
            descriptor.__BgUsedDirsCount   |= (ushort) Marshal.ReadInt16(data + offset);
            offset += 2;
            descriptor.__BgFlags |= (ushort) Marshal.ReadInt16(data + offset);
            
            if (use64BitDescriptor)
            {
                // The high halves start at byte 32, right after the base layout. For example, a
                // low part of 0x00001000 and a high part of 0x1 combine to 0x1_00001000.
                offset = 32;
                descriptor.__BgBlockBitmap |= (ulong) Marshal.ReadInt32(data + offset) << 32;
                offset += 4;
                descriptor.__BgInodeBitmap |= (ulong) Marshal.ReadInt32(data + offset) << 32;
                offset += 4;
                descriptor.__BgInodeTable  |= (ulong) Marshal.ReadInt32(data + offset) << 32;
                offset += 4;
                descriptor.__BgFreeBlocksCount |= (uint) Marshal.ReadInt16(data + offset) << 16;
                offset += 2;
                descriptor.__BgFreeInodesCount |= (uint) Marshal.ReadInt16(data + offset) << 16;
                offset += 2;
                descriptor.__BgUsedDirsCount   |= (uint) Marshal.ReadInt16(data + offset) << 16;
            }

            return descriptor;
        }
    }
}
