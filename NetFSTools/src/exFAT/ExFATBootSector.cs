/*
 * Mirrors the 512-byte exFAT boot sector. With Pack = 1, the 3, 8 and 53 leading bytes put
 * startSector at offset 64. The 397 padding bytes leave bootSignature at offset 510. Because of
 * the byte arrays, the struct must be read by marshaling.
 */
using System;
using System.Runtime.InteropServices;

namespace NetFSTools.exFAT
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct ExFATBootSector
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] jump;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] oemName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 53)]
        public byte[] unused1;
        public UInt64 startSector;
        public UInt64 sectorCount;
        public UInt32 FATSectorStart; /* offset alignment in sectors */
        public UInt32 FATSectorCount;
        public UInt32 firstClusterSector;
        public UInt32 clusterCount;
        public UInt32 rootDirectoryCluster;
        public UInt32 volumeSerial;
        public byte versionMinor;
        public byte versionMajor;
        public UInt16 volumeState;
        /// <summary>
        /// For example, 9 gives 512-byte sectors; with sectorsPerCluster 3, a cluster is 8 sectors,
        /// or 4096 bytes.
        /// </summary>
        public byte sectorSize;           /* [bytes] == 2 ^ value */
        public byte sectorsPerCluster;    /* [sectors] == 2 ^ value */
        public byte FATCount;
        public byte driveNo;
        public byte allocatedPercent;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 397)]
        public byte[] unused2;
        public UInt16 bootSignature;
    }
}
