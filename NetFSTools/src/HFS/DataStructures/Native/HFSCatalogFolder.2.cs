/*
 * Packed HFS catalog folder record. ParseFolder reads its ID and three date fields by name, and
 * valence here is 16-bit.
 */
using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	public struct HFSCatalogFolder
	{
		public byte recordType;
		public byte reserved;
		public ushort flags;
		public ushort valence;
		public uint ID;
		public uint createDate;
		public uint contentModDate;
		public uint accessDate;
		public FolderInfo userInfo;
		public ExtendedFolderInfo finderInfo;
	}
}
