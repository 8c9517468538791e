using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NetFSTools.LVM.Structures;

/// <summary>
/// The extension after the PV header: version, flags and the list of bootloader areas.
/// </summary>
internal class PVHeaderExtension
{
	public uint Version { get; }
	public uint Flags { get; }
	public IReadOnlyList<DataAreaDescriptor> BootloaderAreaDescriptors { get; }
	public int SizeInBytes { get; }

	public PVHeaderExtension(Common.Segment buffer)
	{
		Version = (uint)Marshal.ReadInt32(buffer.Data, 0);
		Flags = (uint)Marshal.ReadInt32(buffer.Data, 4);
		int offset = 8;
		BootloaderAreaDescriptors = DataAreaDescriptor.ReadList(buffer, ref offset);
		SizeInBytes = offset;
	}
}
