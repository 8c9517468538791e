/*
 * Lays out the classic HFS volume header field by field with packing 1, so marshaling fills it
 * from the raw header bytes in declaration order. Fixed arrays use ByValArray sizes of 28 bytes
 * for the volume name and eight ints for finder info. The header ends with the extents-overflow
 * and catalog file sizes, each followed by an HFSExtentRecord giving that file's extents. Signed
 * and unsigned widths are as declared, and the struct applies no byte-order conversion.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    public struct HFSVolumeHeaderFields
    {
        public short signature;
        public int createDate;
        public int modDate;
        public short attributes;
        public short filesInRootDirectory;
        public short volumeBitmapFirstBlock;
        public short nextAllocationSearchStart;
        public ushort totalBlocks;
        public uint blockSize;
        public int defaultClumpSize;
        public ushort firstAllocationBlock;
        public int nextCatalogNodeID;
        public short unusedAllocationBlocks;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=28)]
        public byte[] volumeName;
        public int backupDate;
        public short backupSequenceNumber;
        public int writeCount;
        public int extentsClumpSize;
        public int catalogClumpSize;
        public short directoriesInRootDirectory;
        public int filesInVolume;
        public int directoriesInVolume;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=8)]
        public int[] finderInfo;
        public short volumeCache;
        public short volumeBitmapCache;
        public short commonVolumeCache;
        public int extentsOverflowFileSize;
        public HFSExtentRecord extentsOverflowFile;
        public int catalogFileSize;
        public HFSExtentRecord catalogFile;
    }
}
