/*
 * Reads and writes EWF data through an IDataSource at a shared Position cursor, which each
 * successful read or write advances by the bytes it used. Uncompressed blocks carry a trailing
 * 4-byte Adler-32 checksum that is checked on read, while compressed blocks go through zlib using
 * buffers borrowed from the EWFBufferPool. Chunks are written one at a time by WriteChunk, or in
 * batches by WriteCompressedParallel, which compresses on several threads, lets the caller place
 * the batch, then writes it in order. The pool and data source are disposed with this object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Common;
using EWFLib.Exceptions;
using EWFLib.Sections;
using Logger;

namespace EWFLib;

internal class EWFFileIo : IDisposable
{
	/// <summary>
	/// Pairs a chunk with its compressed form; when compression was skipped, both properties hold
	/// the same source segment.
	/// </summary>
	public class CompressionResult
	{
		public Segment CompressedBuffer { get; }

		public Segment SourceBuffer { get; }

		/// <summary>
		/// Uncompressed chunks are written with a checksum appended, so their length includes 4
		/// extra bytes. For example, a 32768-byte source whose compressed form is 32780 bytes is
		/// stored uncompressed with length 32772.
		/// </summary>
		public uint Length => (uint)(IsCompressed ? CompressedBuffer.Size : (SourceBuffer.Size + ADLER32_CHECKSUM_LEN));

		public bool IsCompressed => SourceBuffer.Size > CompressedBuffer.Size;

		public CompressionResult(Segment source, Segment compressed)
		{
			SourceBuffer = source;
			CompressedBuffer = compressed;
		}
	}

	public const uint ADLER32_CHECKSUM_LEN = 4u;

	private readonly Zlib __Zlib = new Zlib();

	private readonly IDataSource __DataSource;

	private readonly ChunkOffsetListProvider __ChunkOffsetListProvider;

	private readonly EWFBufferPool __BufferPool;

	private readonly Segment __ChecksumBuff = new Segment(ADLER32_CHECKSUM_LEN);

	/// <summary>
	/// Set by InitializeBuffers and raised by AllocateReadCompressed; used as the length in errors
	/// from CompressOneChunk.
	/// </summary>
	private volatile uint __ChunkSize;

	public ulong Position { get; set; }

	public ulong RawSize => __DataSource.Size;

	public bool IsEof => Position >= __DataSource.Size;

	public ChunkOffsetListProvider ChunksOffsetsListProvider => __ChunkOffsetListProvider;

	public EWFType Type { get; }

	public EWFFileIo(IDataSource dataSource, EWFBufferPool bufferPool, EWFType type)
	{
		Check.NotNull(dataSource, "dataSource");
		Check.NotNull(bufferPool, "bufferPool");
		__DataSource = dataSource;
		__BufferPool = bufferPool;
		__ChunkOffsetListProvider = new ChunkOffsetListProvider(this);
		Type = type;
	}

	public void InitializeBuffers(uint chunkSize)
	{
		Check.Requires(chunkSize != 0, "");
		__ChunkSize = chunkSize;
	}

	/// <summary>
	/// Throws for memory errors, data errors and, unless hidden, buffer-size errors; any other code
	/// returns without throwing and leaves the caller to handle it.
	/// </summary>
	private void ProcessZlibError(uint bufferLength, ZlibResult error, bool hideBufferTooSmallException = false)
	{
		switch (error)
		{
		case ZlibResult.Z_MEM_ERROR:
			throw new EWFIoException(Position, bufferLength, error, "zlib - not enough memory");
		case ZlibResult.Z_DATA_ERROR:
			throw new EWFIoException(Position, bufferLength, error, "zlib - corrupted data");
		case ZlibResult.Z_BUF_ERROR:
			if (!hideBufferTooSmallException)
			{
				throw new EWFIoException(Position, bufferLength, error, "zlib - not enough space in destination buffer");
			}
			break;
		}
	}

	public uint ReadRaw(Segment buffer)
	{
		Check.Requires((int)buffer.Size > 0, "");
		Check.Requires(buffer != null, "buffer");
		ReadInternal(buffer.Data, (uint)buffer.Size);
		Position += buffer.Size;
		return (uint)buffer.Size;
	}

	public Segment AllocateReadRaw(int length)
	{
		Check.Requires(length > 0, "");
		Segment result = new Segment(length);
		ReadRaw(result);
		return result;
	}

	public void WriteRaw(Segment buffer)
	{
		Check.Requires(buffer != null, "buffer");
		WriteInternal(buffer.Data, (uint)buffer.Size);
		Position += buffer.Size;
	}

	/// <summary>
	/// The last 4 bytes read are the stored Adler-32 of the bytes before them: with bufferLength
	/// 100, bytes 0 to 95 are checked against the value at offset 96. Position moves only after the
	/// checksum matches, and the returned length includes the checksum.
	/// </summary>
	public uint ReadWithChecksum(Segment buffer, uint bufferLength)
	{
		Check.Requires(bufferLength != 0, "");
		Check.Requires(buffer != null, "buffer");
		ReadInternal(buffer.Data, bufferLength);
		int storedChecksum = Marshal.ReadInt32(buffer.Data, (int)(bufferLength - ADLER32_CHECKSUM_LEN));
		int computedChecksum = (int)__Zlib.Adler32(buffer.Slice(0uL, bufferLength - ADLER32_CHECKSUM_LEN));
		if (storedChecksum != computedChecksum)
		{
			throw new EWFChecksumException(Position, bufferLength, EWFHelper.ErrorMsg("checksum error", "ReadWithChecksum"));
		}
		Position += bufferLength;
		return bufferLength;
	}

	/// <summary>
	/// Returns null instead of throwing on any read or checksum failure; on success the segment is
	/// shrunk to drop the 4 checksum bytes.
	/// </summary>
	public Segment AllocateReadWithChecksum(int length)
	{
		Check.Requires(length > 0, "");
		var segment = new Segment(length);
		try
		{
			ReadWithChecksum(segment, (uint)segment.Size);
			return segment.Shrink(0u, (uint)(length - ADLER32_CHECKSUM_LEN));
		}
		catch
		{
			segment.Dispose();
			return null;
		}
	}

	/// <summary>
	/// Writes the data and then its checksum, so the return value and the change in Position are
	/// the data size plus 4.
	/// </summary>
	public uint WriteWithChecksum(Segment buffer)
	{
		Check.Requires(buffer != null, "buffer");
		Check.Requires(buffer.Size != 0L, "");
		uint checksum = __Zlib.Adler32(buffer);
		Marshal.WriteInt32(__ChecksumBuff.Data, (int)checksum);
		WriteInternal(buffer.Data, (uint)buffer.Size);
		Position += buffer.Size;
		WriteInternal(__ChecksumBuff.Data, ADLER32_CHECKSUM_LEN);
		Position += ADLER32_CHECKSUM_LEN;
		return (uint)buffer.Size + ADLER32_CHECKSUM_LEN;
	}

	private void ReadInternal(nint buffer, uint bufferLength)
	{
		try
		{
			__DataSource.Read(buffer, bufferLength, Position);
		}
		catch (System.IO.IOException exc)
		{
			throw new EWFIoException(Position, bufferLength, exc.HResult, "");
		}
	}

	private void WriteInternal(nint buffer, uint bufferLength)
	{
		try
		{
			__DataSource.Write(buffer, bufferLength, Position);
		}
		catch (System.IO.IOException exc)
		{
			throw new EWFIoException(Position, bufferLength, exc.HResult, "");
		}
	}

	/// <summary>
	/// Reads compressedLength bytes at Position and inflates them. When the caller's buffer is
	/// smaller than uncompressedLength, the data is inflated into a temporary pool buffer and only
	/// the part from uncompressedOffset on is copied out, so the offset matters only in that case.
	/// </summary>
	public uint ReadCompressed(Segment buffer, uint compressedLength, uint uncompressedOffset, uint uncompressedLength, bool hideBufferTooSmallException = false)
	{
		Check.Requires(((int)buffer.Size > 0), "");
		Check.Requires(uncompressedLength != 0, "");
		Check.Requires(compressedLength != 0, "");
		Check.Requires(buffer != null, "buffer");
		Check.Requires(uncompressedLength >= (int)buffer.Size, "");
		bool needsTemporaryBuffer = uncompressedLength > buffer.Size;
		var uncompressedBuffer = (needsTemporaryBuffer ? __BufferPool.Allocate(uncompressedLength) : buffer);
		// The compressed buffer is at least 2 MiB, so compressed lengths up to that size all share
		// one pool size and reuse the same buffers.
		var compressedBuffer = __BufferPool.Allocate(Math.Max(2097152u, compressedLength));
		try
		{
			ReadInternal(compressedBuffer.Data, compressedLength);
			var (zlibResult, uncompressedSize) = __Zlib.Uncompress(compressedBuffer.Slice(0uL, compressedLength), uncompressedBuffer);
			if ((int)zlibResult < 0)
			{
				ProcessZlibError((uint)uncompressedBuffer.Size, zlibResult, hideBufferTooSmallException);
				return 0u;
			}
			if (uncompressedSize <= 0)
			{
				throw new EWFDataError("Wrong uncompressed size: " + uncompressedSize);
			}
			// For example, 32768 inflated bytes with offset 30000 into a 4096-byte buffer copy
			// min(2768, 4096) = 2768 bytes.
			uint copiedLength = Math.Min((uint)uncompressedSize - (needsTemporaryBuffer ? Math.Min(uncompressedOffset, (uint)uncompressedSize) : 0u), (uint)buffer.Size);
			if (needsTemporaryBuffer)
			{
				buffer.FillFrom(uncompressedBuffer, uncompressedOffset, 0u, copiedLength);
			}
			Position += compressedLength;
			return copiedLength;
		}
		finally
		{
			if (needsTemporaryBuffer)
			{
				__BufferPool.Free(uncompressedBuffer);
			}
			__BufferPool.Free(compressedBuffer);
		}
	}

	/// <summary>
	/// Retries with a buffer twice as large each time, starting at twice compressedLength, until
	/// inflation fits: for 1000 compressed bytes it tries 2000, then 4000, and so on. Each retry
	/// rereads from the same Position, since a failed attempt does not advance it, and the result
	/// is copied into a segment of exactly the inflated length.
	/// </summary>
	public Segment AllocateReadCompressed(uint compressedLength)
	{
		Check.Requires(compressedLength != 0, "");
		uint bufferSize = compressedLength;
		while (true)
		{
			bufferSize *= 2;
			using Segment buffer = new Segment(bufferSize);
			if (compressedLength > __ChunkSize)
			{
				InitializeBuffers(compressedLength);
			}
			Segment result = null;
			try
			{
				uint length = ReadCompressed(buffer, compressedLength, 0u, (uint)buffer.Size, hideBufferTooSmallException: true);
				if (length == 0)
				{
					continue;
				}
				result = new Segment(length);
				Segment.HLCopyMemory(result.Data, buffer.Data, length);
				return result;
			}
			catch (EWFIoException ex)
			{
				if (ex.Code == (int)ZlibResult.Z_BUF_ERROR)
				{
					continue;
				}
				throw;
			}
			catch (Exception)
			{
				result?.Dispose();
				throw;
			}
		}
	}

	/// <summary>
	/// Always writes the zlib output, even when it is larger than the source, and appends no
	/// separate checksum, since the zlib format already ends with an Adler-32 of the uncompressed
	/// data.
	/// </summary>
	public uint WriteCompressed(Segment buffer, EWFCompressionLevel level)
	{
		return WriteCompressedInternal(buffer, level, writeUncompressedIfSmaller: false).Item1;
	}

	/// <summary>
	/// Moves Position to fileOffset before writing. The returned flag is true only when compression
	/// made the chunk larger and it was stored uncompressed with a checksum instead.
	/// </summary>
	public (uint, bool) WriteChunk(Segment buffer, ulong fileOffset, EWFCompressionLevel compressionLevel)
	{
		Position = fileOffset;
		if (compressionLevel != EWFCompressionLevel.None)
		{
			return WriteCompressedUnlessBigger(buffer, compressionLevel);
		}
		return (WriteWithChecksum(buffer), false);
	}

	private (uint length, bool isInflated) WriteCompressedUnlessBigger(Segment buffer, EWFCompressionLevel level)
	{
		return WriteCompressedInternal(buffer, level, writeUncompressedIfSmaller: true);
	}

	private (uint length, bool isInflated) WriteCompressedInternal(Segment src, EWFCompressionLevel level, bool writeUncompressedIfSmaller)
	{
		Check.NotNull(src, "src");
		Check.Requires(src.Size != 0L, "");
		var compressionBuffer = __BufferPool.Allocate(__Zlib.CompressBound((uint)src.Size));
		try
		{
			var (zlibResult, compressedLength) = __Zlib.Compress2(src, compressionBuffer, level.ToLevel());
			if ((int)zlibResult < 0)
			{
				ProcessZlibError((uint)src.Size, zlibResult);
			}
			// Equal sizes still write the compressed form; only strictly larger output falls back
			// to the uncompressed path.
			if (compressedLength > src.Size && writeUncompressedIfSmaller)
			{
				return (length: WriteWithChecksum(src), isInflated: true);
			}
			WriteInternal(compressionBuffer.Data, compressedLength);
			Position += compressedLength;
			return (length: compressedLength, isInflated: false);
		}
		finally
		{
			__BufferPool.Free(compressionBuffer);
		}
	}

	/// <summary>
	/// Order matters: all chunks are compressed first, then appendChunksOffsets receives the
	/// results and returns the file offset where the batch starts, and only then are they written
	/// back to back from there. The pooled buffers are freed on return, so compressed slices in the
	/// results must not be kept.
	/// </summary>
	public void WriteCompressedParallel(IReadOnlyCollection<Segment> subSegments, EWFCompressionLevel level, Func<CompressionResult[], ulong> appendChunksOffsets)
	{
		Check.NotNull(subSegments, "subSegments");
		Check.NotNull(appendChunksOffsets, "appendChunksOffsets");
		var compressionBuffers = AllocateCompressionBuffers(subSegments);
		try
		{
			var compressedChunksData = CompressInParallel(subSegments, compressionBuffers, level);
			Position = appendChunksOffsets(compressedChunksData);
			WriteParallellyCompressed(compressedChunksData);
		}
		finally
		{
			foreach (var segment in compressionBuffers)
			{
				__BufferPool.Free(segment);
			}
		}
	}

	private Segment[] AllocateCompressionBuffers(IEnumerable<Segment> subSegments)
	{
		return subSegments.Select((Segment seg) => __Zlib.CompressBound((uint)seg.Size)).Select(__BufferPool.Allocate).ToArray();
	}

	private CompressionResult[] CompressInParallel(IReadOnlyCollection<Segment> subSegments, IReadOnlyList<Segment> compressionBuffers, EWFCompressionLevel level)
	{
		// With more than 16 chunks, the first 8 are compressed as a sample; if their total exceeds
		// 80% of 8 times the first chunk's size, every chunk is stored uncompressed. For
		// 32768-byte chunks the limit is 262144 × 80 / 100 = 209715 bytes.
		CompressionResult[] compressedSegments = new CompressionResult[subSegments.Count];
		const int threadsCount = 8;
		if (subSegments.Count > 16)
		{
			ulong[] compressResults = new ulong[threadsCount];
			ulong compressSize = 0uL;
			Parallel.For(0, threadsCount, delegate(int i)
			{
				var chunk = subSegments.ElementAt(i);
				Segment compressionBuffer = compressionBuffers[i];
				ulong compressedLength = CompressOneChunk(chunk, compressionBuffer, level);
				compressResults[i] = compressedLength;
				lock (compressResults)
				{
					compressSize += compressedLength;
				}
			});
			if (threadsCount * subSegments.First().Size * 80 / 100 < compressSize)
			{
				for (int j = 0; j < subSegments.Count; j++)
				{
					compressedSegments[j] = new CompressionResult(subSegments.ElementAt(j), subSegments.ElementAt(j));
				}
				return compressedSegments;
			}
			// The sample compressed well enough, so its results are kept and only the remaining
			// chunks are compressed.
			for (int k = 0; k < threadsCount; k++)
			{
				compressedSegments[k] = new CompressionResult(subSegments.ElementAt(k), compressionBuffers[k].Slice(0uL, compressResults[k]));
			}
			Parallel.For(threadsCount, subSegments.Count, delegate(int i)
			{
				var chunk = subSegments.ElementAt(i);
				Segment compressionBuffer = compressionBuffers[i];
				ulong compressedLength = CompressOneChunk(chunk, compressionBuffer, level);
				compressedSegments[i] = new CompressionResult(chunk, compressionBuffer.Slice(0uL, compressedLength));
			});
			return compressedSegments;
		}
		// With 16 or fewer chunks every chunk is compressed, each result stored at its own index
		// so the order is kept.
		Parallel.ForEach(subSegments, delegate(Segment chunk, ParallelLoopState _, long index)
		{
			Segment compressionBuffer = compressionBuffers[(int)index];
			ulong compressedLength = CompressOneChunk(chunk, compressionBuffer, level);
			compressedSegments[(int)index] = new CompressionResult(chunk, compressionBuffer.Slice(0uL, compressedLength));
		});
		return compressedSegments;
	}

	private ulong CompressOneChunk(Segment segment, Segment compressed, EWFCompressionLevel level)
	{
		var (zlibResult, compressedLength) = __Zlib.Compress2(segment, compressed, level.ToLevel());
		if ((int)zlibResult < 0)
		{
			ProcessZlibError(__ChunkSize, zlibResult, hideBufferTooSmallException: false);
		}
		return compressedLength;
	}

	/// <summary>
	/// Writes the results in order at Position; compressed data is written as it is, and
	/// uncompressed chunks with an appended checksum.
	/// </summary>
	private void WriteParallellyCompressed(IEnumerable<CompressionResult> compressedChunksData)
	{
		foreach (CompressionResult result in compressedChunksData)
		{
			if (result.IsCompressed)
			{
				WriteInternal(result.CompressedBuffer.Data, result.Length);
				Position += result.Length;
				continue;
			}
			WriteWithChecksum(result.SourceBuffer);
		}
	}

	/// <summary>
	/// Disposes the data source first; if that throws an IOException, it is rethrown as
	/// EWFIoException and the checksum buffer and pool are not disposed.
	/// </summary>
	public void Dispose()
	{
		try
		{
			__DataSource.Dispose();
		}
		catch (System.IO.IOException exc)
		{
			throw new EWFIoException(0uL, 0u, exc.HResult, exc.Message);
		}
		__ChecksumBuff.Dispose();
		__BufferPool.Dispose();
	}

	public void Flush()
	{
		__DataSource.Flush();
	}
}
