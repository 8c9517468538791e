using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace NetFSTools.LVM.Structures;

/// <summary>
/// The physical volume header that follows the label header: the volume UUID (32 characters,
/// without dashes), the device size, and the lists of data areas and metadata areas.
/// </summary>
internal class PVHeader
{
	private const int UUID_LENGTH = 32;

	public string UUID { get; }
	public ulong PhysicalVolumeSizeInBytes { get; }
	public IReadOnlyList<DataAreaDescriptor> MetadataAreaDescriptors { get; }
	/// <summary>
	/// Size on disk, up to and including the terminator of the metadata area list.
	/// </summary>
	public int SizeInBytes { get; }

	public PVHeader(Common.Segment buffer)
	{
		UUID = Encoding.ASCII.GetString(buffer.GetByteArray(), 0, UUID_LENGTH);
		PhysicalVolumeSizeInBytes = (ulong)Marshal.ReadInt64(buffer.Data, UUID_LENGTH);
		int offset = UUID_LENGTH + 8;
		DataAreaDescriptor.ReadList(buffer, ref offset);
		MetadataAreaDescriptors = DataAreaDescriptor.ReadList(buffer, ref offset);
		SizeInBytes = offset;
	}
}
