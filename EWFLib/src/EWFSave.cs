/*
 * Holds chunk offsets, a segment number, a portion start and size and a cached last chunk, and
 * converts them to and from a flat byte layout in BitConverter's machine byte order. The layout is
 * a 4-byte offset count, the offsets as 4-byte values, a 4-byte segment number, two 8-byte portion
 * values, a 4-byte cache length and then the cache bytes.
 */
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
			// An invalid save, with null or no offsets, serializes to an empty array, as does any
			// exception, such as one from a null LastChunkCache.
			if (IsInvalid())
			{
				return new byte[0];
			}
			List<byte> bytes = new List<byte>();
			bytes.AddRange(BitConverter.GetBytes(ChunksOffsets.Count));
			for (int i = 0; i < ChunksOffsets.Count; i++)
			{
				bytes.AddRange(BitConverter.GetBytes(ChunksOffsets[i]));
			}
			bytes.AddRange(BitConverter.GetBytes(SegmentNumber));
			bytes.AddRange(BitConverter.GetBytes(PortionStart));
			bytes.AddRange(BitConverter.GetBytes(PortionSize));
			bytes.AddRange(BitConverter.GetBytes(LastChunkCache.Length));
			bytes.AddRange(LastChunkCache);
			return bytes.ToArray();
		}
		catch (Exception ex)
		{
			FileLogger.Write(ex);
		}
		return new byte[0];
	}

	public static EWFSave DeserializeStream(Stream stream)
	{
		List<uint> chunksOffsets = new List<uint>();
		byte[] int32Bytes = new byte[4];
		stream.Read(int32Bytes, 0, int32Bytes.Length);
		var count = BitConverter.ToUInt32(int32Bytes, 0);
		// On a seekable stream the declared count is checked against the remaining bytes before
		// reading, so 1000 offsets need 4000 bytes. A non-seekable stream skips this check and
		// relies on the end-of-stream exceptions.
		EnsureAvailable(stream, (ulong)count * 4uL);
		for (ulong i = 0uL; i < count; i++)
		{
			if (stream.Read(int32Bytes, 0, int32Bytes.Length) != int32Bytes.Length) throw new EndOfStreamException();
			chunksOffsets.Add(BitConverter.ToUInt32(int32Bytes, 0));
		}
		byte[] int64Bytes = new byte[8];
		stream.Read(int32Bytes, 0, int32Bytes.Length);
		int segmentNumber = BitConverter.ToInt32(int32Bytes, 0);
		stream.Read(int64Bytes, 0, int64Bytes.Length);
		ulong portionStart = BitConverter.ToUInt64(int64Bytes, 0);
		stream.Read(int64Bytes, 0, int64Bytes.Length);
		ulong portionSize = BitConverter.ToUInt64(int64Bytes, 0);
		stream.Read(int32Bytes, 0, int32Bytes.Length);
		count = BitConverter.ToUInt32(int32Bytes, 0);
		EnsureAvailable(stream, count);
		byte[] lastChunkCache = new byte[count];
		for (ulong i = 0uL; i < count; i++)
		{
			int value = stream.ReadByte();
			if (value < 0)
			{
				throw new EndOfStreamException();
			}
			lastChunkCache[i] = (byte)value;
		}
		return new EWFSave
		{
			ChunksOffsets = chunksOffsets,
			SegmentNumber = segmentNumber,
			PortionStart = portionStart,
			PortionSize = portionSize,
			LastChunkCache = lastChunkCache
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
