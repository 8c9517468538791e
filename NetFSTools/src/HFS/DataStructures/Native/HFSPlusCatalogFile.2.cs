/*
 * Packed HFS+ catalog file record. HFSCatalogRecord.ParseFile recognises this layout because its
 * dataFork field is typed HFSPlusForkData. It then reads the permissions fileMode for link
 * detection, along with the data fork's logicalSize and inline extents. HFSCatalogRecord does not
 * read resourceFork.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    public struct HFSPlusCatalogFile
    {
        public short recordType;
        public ushort flags;
        public uint reserved1;
        public uint ID;
        public uint createDate;
        public uint contentModDate;
        public uint attributeModDate;
        public uint accessDate;
        public uint backupDate;
        public HFSPlusBSDInfo permissions;
        public FileInfo userInfo;
        public ExtendedFileInfo finderInfo;
        public uint textEncoding;
        public uint reserved2;
        public HFSPlusForkData dataFork;
        public HFSPlusForkData resourceFork;
    }
}
