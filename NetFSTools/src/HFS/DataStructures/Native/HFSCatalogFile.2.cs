using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    public struct HFSCatalogFile
    {
        /// <summary>
        /// Classic HFS file record; Pack 1 keeps fields at their exact on-disk offsets, so field
        /// order must not change.
        /// </summary>
        public byte recordType;
        public byte reserved;
        public byte flags;
        public byte type;
        public FileInfo userInfo;
        public uint ID;
        public ushort firstDataBlock;
        /// <summary>
        /// Logical data fork size in bytes, used as the file size for classic HFS.
        /// </summary>
        public uint dataForkLogicalEOF;
        /** Specifying the physical length extended (or truncated) to ( and with ) a multiple of ( two ) allocation blocks. */
        public uint dataForkPhysicalEOF;
        public ushort firstResourceBlock;
        public uint resourceForkLogicalEOF;
        /** Specifying the physical length extended (or truncated) to ( and with ) a multiple of ( two ) allocation blocks. */
        public uint resourceForkPhysicalEOF;
        public uint createDate;
        public uint contentModDate;
        public uint accessDate;
        public ExtendedFileInfo finderInfo;
        public ushort clumpSize;
        /// <summary>
        /// Inline data fork extents with 16-bit block numbers; extents beyond these live in the
        /// extents overflow tree.
        /// </summary>
        public HFSExtentRecord dataFork;
        public HFSExtentDescriptor firstResourceFork;
        public HFSExtentDescriptor secondResourceFork;
        public HFSExtentDescriptor thirdResourceFork;
    }
}
