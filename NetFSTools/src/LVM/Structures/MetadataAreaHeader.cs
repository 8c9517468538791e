using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace NetFSTools.LVM.Structures;

/// <summary>
/// The header at the start of a metadata area: signature " LVM2 x[5A%r0N*>", the area's place on
/// the volume, and the raw locations of the metadata text, relative to the area start.
/// </summary>
internal struct MetadataAreaHeader
{
	private const int RAW_LOCATION_DESCRIPTOR_SIZE = 24;

	public string Signature { get; }
	public ulong StartOffsetInBytes { get; }
	public IReadOnlyList<RawLocationDescriptor> RawLocationDescriptors { get; }

	public MetadataAreaHeader(Common.Segment buffer)
	{
		Signature = Encoding.ASCII.GetString(buffer.GetByteArray(), 4, 16);
		StartOffsetInBytes = (ulong)Marshal.ReadInt64(buffer.Data, 24);

		var descriptors = new List<RawLocationDescriptor>();
		for (int offset = 40; offset + RAW_LOCATION_DESCRIPTOR_SIZE <= (int)buffer.Size; offset += RAW_LOCATION_DESCRIPTOR_SIZE)
		{
			ulong start = (ulong)Marshal.ReadInt64(buffer.Data, offset);
			if (start == 0)
				break;
			descriptors.Add(new RawLocationDescriptor(new DataAreaDescriptor(start, (ulong)Marshal.ReadInt64(buffer.Data, offset + 8))));
		}
		RawLocationDescriptors = descriptors;
	}
}

/// <summary>
/// Where one copy of the metadata text lies in the metadata area.
/// </summary>
internal class RawLocationDescriptor
{
	public DataAreaDescriptor DataDescriptor { get; }

	public RawLocationDescriptor(DataAreaDescriptor dataDescriptor)
	{
		DataDescriptor = dataDescriptor;
	}
}
