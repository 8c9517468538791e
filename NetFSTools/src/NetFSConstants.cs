/*
 * Shared sentinel and default values. GetUsedSectors skips extents whose Tag equals
 * NTFS_MFT_REF_UNKNOWN or one less than it.
 */
using System;

namespace NetFSTools
{
    public static class NetFSConstants
    {
        /// <summary>
        /// Keeps the low 48 bits of a 64-bit value.
        /// </summary>
        public static ulong NTFS_MFT_REF_MASK                = 0x0000FFFFFFFFFFFF;
        public static ulong NTFS_MFT_REF_UNKNOWN             = 0xFFFFFFFFFFFFFFFF;
        public static ulong UNKNOWN_SIZE                     = 0xFFFFFFFFFFFFFFFF;
        public static uint CLUSTER_SIZE_UNKNOWN             = 0x00000000;
        public static uint NTFS_DEFAULT_MFT_ENTRY_SIZE      = 1024;
        public static uint NTFS_DEFAULT_CLUSTER_SIZE        = 4096;
        public static Byte NTFS_DEFAULT_COMPRESSION_UNIT    = 4;
    }
}
