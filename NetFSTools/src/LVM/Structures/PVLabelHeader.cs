using System.Runtime.InteropServices;
using System.Text;

namespace NetFSTools.LVM.Structures;

/// <summary>
/// The 32-byte LVM2 label header ("LABELONE") that opens the label sector of a physical volume.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct PVLabelHeader
{
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
	public byte[] Signature;
	/// <summary>
	/// The sector of the volume that holds this label.
	/// </summary>
	public ulong SectorNumber;
	public uint Checksum;
	/// <summary>
	/// Offset of the PV header from the start of this label header.
	/// </summary>
	public uint DataOffset;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
	public byte[] TypeIndicator;

	public string SignatureString => Encoding.ASCII.GetString(Signature);
}
