using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NetFSTools.LVM.Structures;

/// <summary>
/// An area of the physical volume (offset and size in bytes from the volume start). On disk the
/// descriptors stand in lists that end with an all-zero entry.
/// </summary>
internal class DataAreaDescriptor
{
	public const int SIZE = 16;

	public ulong StartOffsetInBytes { get; }
	public ulong SizeInBytes { get; }

	public DataAreaDescriptor(ulong startOffsetInBytes, ulong sizeInBytes)
	{
		StartOffsetInBytes = startOffsetInBytes;
		SizeInBytes = sizeInBytes;
	}

	/// <summary>
	/// Reads the list at offset and moves offset past its terminating entry.
	/// </summary>
	public static List<DataAreaDescriptor> ReadList(Common.Segment buffer, ref int offset)
	{
		var list = new List<DataAreaDescriptor>();
		while (true)
		{
			ulong start = (ulong)Marshal.ReadInt64(buffer.Data, offset);
			ulong size = (ulong)Marshal.ReadInt64(buffer.Data, offset + 8);
			offset += SIZE;
			if (start == 0 && size == 0)
				return list;
			list.Add(new DataAreaDescriptor(start, size));
		}
	}
}
