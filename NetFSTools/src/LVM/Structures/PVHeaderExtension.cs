using System.Runtime.InteropServices;

namespace NetFSTools.LVM.Structures;

/// <summary>
/// The extension after the PV header: version, flags and the list of bootloader areas.
/// </summary>
internal class PVHeaderExtension
{
	public uint Version { get; }
	public int SizeInBytes { get; }

	public PVHeaderExtension(Common.Segment buffer)
	{
		Version = (uint)Marshal.ReadInt32(buffer.Data, 0);
		int offset = 8;
		DataAreaDescriptor.ReadList(buffer, ref offset);
		SizeInBytes = offset;
	}
}
