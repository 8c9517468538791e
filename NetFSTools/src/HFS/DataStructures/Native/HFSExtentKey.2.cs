using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
	/** Extent key - fork type and file ID. */
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	public struct HFSExtentKey
	{
		/// <summary>
		/// Key into the extents overflow tree for classic HFS.
		/// </summary>
		public byte keyLength;
		public byte forkType;
		public uint fileID;
		/// <summary>
		/// First file block covered by the extent record this key locates.
		/// </summary>
		public ushort startBlock;
	}
}
