using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	public struct HFSPlusExtentKey
	{
		/// <summary>
		/// HFS+ extents overflow key; byte-packed, so pad must stay for later fields to keep their
		/// offsets.
		/// </summary>
		public ushort keyLength;
		/// <summary>
		/// Selects which fork of the file the extents belong to.
		/// </summary>
		public byte forkType;
		public byte pad;			/** make the other fields align on 32 bit boundary */
		public uint fileID;
		public uint startBlock;		/** first allocation block in fork this extent describes */
	}
}
