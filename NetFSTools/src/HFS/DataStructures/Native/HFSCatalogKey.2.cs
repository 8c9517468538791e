using System.Runtime.InteropServices;

namespace NetFSTools.HFS.DataStructures.Native
{
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	public struct HFSCatalogKey
	{
		/// <summary>
		/// Classic HFS catalog key; the parent ID plus name locate the entry.
		/// </summary>
		public byte keyLength;
		public byte reserved;
		/** Before converting to UInt32 do BigEndian conversion. */
		public uint parentID;
		/// <summary>
		/// A string field cannot be block-copied from raw bytes, so the name has to be filled in
		/// separately.
		/// </summary>
		public string nodeName;
	}
}
