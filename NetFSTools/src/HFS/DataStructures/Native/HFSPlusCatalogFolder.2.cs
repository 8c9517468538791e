/*
 * Packed HFS+ catalog folder record. ParseFolder reads the same ID and date fields by name as for
 * HFS folders, while valence here is 32-bit and HFSCatalogRecord reads neither permissions nor
 * textEncoding.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	public struct HFSPlusCatalogFolder
	{
		public short recordType;
		public ushort flags;
		public uint valence;
		public uint ID;
		public uint createDate;
		public uint contentModDate;
		public uint attributeModDate;
		public uint accessDate;
		public uint backupDate;
		public HFSPlusBSDInfo permissions;
		public FolderInfo userInfo;
		public ExtendedFolderInfo finderInfo;
		public uint textEncoding;
		public uint reserved;
	}
}
