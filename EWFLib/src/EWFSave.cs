using System;
using System.Collections.Generic;
using System.IO;
using Logger;

namespace EWFLib;

public struct EWFSave
{
	public IReadOnlyList<uint> ChunksOffsets;

	public int SegmentNumber;

	public ulong PortionStart;

	public ulong PortionSize;

	public byte[] LastChunkCache;

	public readonly byte[] SerializeInByteArray()
	{
		try
		{
			if (IsInvalid())
			{
				return new byte[0];
			}
			List<byte> list = new List<byte>();
			list.AddRange(BitConverter.GetBytes(ChunksOffsets.Count));
			for (int i = 0; i < ChunksOffsets.Count; i++)
			{
				list.AddRange(BitConverter.GetBytes(ChunksOffsets[i]));
			}
			list.AddRange(BitConverter.GetBytes(SegmentNumber));
			list.AddRange(BitConverter.GetBytes(PortionStart));
			list.AddRange(BitConverter.GetBytes(PortionSize));
			list.AddRange(BitConverter.GetBytes(LastChunkCache.Length));
			list.AddRange(LastChunkCache);
			return list.ToArray();
		}
		catch (Exception ex)
		{
			FileLogger.Write(ex);
		}
		return new byte[0];
	}

	public static EWFSave DeserializeStream(Stream stream)
	{
		List<uint> list = new List<uint>();
		byte[] array = new byte[4];
		stream.Read(array, 0, array.Length);
		var b = BitConverter.ToUInt32(array, 0);
		EnsureAvailable(stream, (ulong)b * 4uL);
		for (ulong num = 0uL; num < b; num++)
		{
			if (stream.Read(array, 0, array.Length) != array.Length) throw new EndOfStreamException();
			list.Add(BitConverter.ToUInt32(array, 0));
		}
		byte[] array2 = new byte[8];
		stream.Read(array, 0, array.Length);
		int segmentNumber = BitConverter.ToInt32(array, 0);
		stream.Read(array2, 0, array2.Length);
		ulong portionStart = BitConverter.ToUInt64(array2, 0);
		stream.Read(array2, 0, array2.Length);
		ulong portionSize = BitConverter.ToUInt64(array2, 0);
		stream.Read(array, 0, array.Length);
		b = BitConverter.ToUInt32(array, 0);
		EnsureAvailable(stream, b);
		byte[] array3 = new byte[b];
		for (ulong num2 = 0uL; num2 < b; num2++)
		{
			int value = stream.ReadByte();
			if (value < 0)
			{
				throw new EndOfStreamException();
			}
			array3[num2] = (byte)value;
		}
		return new EWFSave
		{
			ChunksOffsets = list,
			SegmentNumber = segmentNumber,
			PortionStart = portionStart,
			PortionSize = portionSize,
			LastChunkCache = array3
		};
	}

	private static void EnsureAvailable(Stream stream, ulong length)
	{
		if (stream.CanSeek && length > (ulong)Math.Max(0L, stream.Length - stream.Position))
		{
			throw new InvalidDataException("Save data is shorter than its declared length.");
		}
	}

	public readonly bool IsInvalid()
	{
		if (ChunksOffsets != null)
		{
			return ChunksOffsets.Count == 0;
		}
		return true;
	}
}
