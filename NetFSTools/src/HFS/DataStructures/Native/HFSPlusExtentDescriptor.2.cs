using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	public struct HFSPlusExtentDescriptor
	{
		/// <summary>
		/// 32-bit block numbers, unlike the 16-bit classic HFS form.
		/// </summary>
		public uint startBlock;	// allocation block number
        public uint blockCount;		// in allocation blocks
	}
}
