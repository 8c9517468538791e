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

	public uint Checksum { get; }
	public string Signature { get; }
	public uint Version { get; }
	public ulong StartOffsetInBytes { get; }
	public ulong SizeInBytes { get; }
	public IReadOnlyList<RawLocationDescriptor> RawLocationDescriptors { get; }

	public MetadataAreaHeader(Common.Segment buffer)
	{
		Checksum = (uint)Marshal.ReadInt32(buffer.Data, 0);
		Signature = Encoding.ASCII.GetString(buffer.GetByteArray(), 4, 16);
		Version = (uint)Marshal.ReadInt32(buffer.Data, 20);
		StartOffsetInBytes = (ulong)Marshal.ReadInt64(buffer.Data, 24);
		SizeInBytes = (ulong)Marshal.ReadInt64(buffer.Data, 32);

		var descriptors = new List<RawLocationDescriptor>();
		for (int offset = 40; offset + RAW_LOCATION_DESCRIPTOR_SIZE <= (int)buffer.Size; offset += RAW_LOCATION_DESCRIPTOR_SIZE)
		{
			ulong start = (ulong)Marshal.ReadInt64(buffer.Data, offset);
			if (start == 0)
				break;
			descriptors.Add(new RawLocationDescriptor(
				new DataAreaDescriptor(start, (ulong)Marshal.ReadInt64(buffer.Data, offset + 8)),
				(uint)Marshal.ReadInt32(buffer.Data, offset + 16),
				(uint)Marshal.ReadInt32(buffer.Data, offset + 20)));
		}
		RawLocationDescriptors = descriptors;
	}
}

/// <summary>
/// Where one copy of the metadata text lies in the metadata area, with its checksum and flags.
/// </summary>
internal class RawLocationDescriptor
{
	public DataAreaDescriptor DataDescriptor { get; }
	public uint Checksum { get; }
	public uint Flags { get; }

	public RawLocationDescriptor(DataAreaDescriptor dataDescriptor, uint checksum, uint flags)
	{
		DataDescriptor = dataDescriptor;
		Checksum = checksum;
		Flags = flags;
	}
}
