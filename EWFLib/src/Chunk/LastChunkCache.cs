/*
 * Buffers the bytes of the unfinished last chunk in one chunk-sized segment, tracking how many
 * leading bytes are valid and whether they still need writing. Writes must extend contiguously
 * from the valid data. Once the buffer is full it is written as a whole chunk at the given data
 * offset and reset. Initialize preloads the buffer from an existing last chunk, and Dispose
 * releases the buffer.
 */
using System;

using Common;

using EWFLib.Exceptions;

namespace EWFLib.Chunk
{
    /// <summary>
    /// Provides IO functionality for the last (i.e. unfinalized) chunk.
    /// </summary>
    internal class LastChunkCache : IDisposable
    {
        private readonly EWFFileIo __Io;
        private readonly uint __ChunkSize;
        private readonly Segment __Data;
        private readonly EWFCompressionLevel __CompressionLevel;

        /// <summary>
        /// False while the buffer holds bytes not yet written to the file; Clear sets it back to
        /// true.
        /// </summary>
        public bool IsFlushed { get; set; } = true;

        public LastChunkCache(uint chunkSize, EWFFileIo io, EWFCompressionLevel compressionLevel)
        {
            __ChunkSize = chunkSize;
            __Io = io;
            __CompressionLevel = compressionLevel;
            __Data = new Segment(chunkSize);
            Length = 0;
        }

        private bool IsFull => Length == __ChunkSize;

        public uint Length { get; private set; }

        public Segment Data => __Data.Slice(0, Length);

        private (uint writtenlength, bool isUncompressed) Flush(ulong dataOffset)
        {
            var retVal = __Io.WriteChunk(Data, dataOffset, __CompressionLevel);
            Clear();
            return retVal;
        }

        public void Clear()
        {
            Length = 0;
            IsFlushed = true;
        }

        public void Initialize(EWFChunk lastChunk)
        {
            Length = lastChunk.Read(__Data);
            IsFlushed = false;

            // A chunk that is already full needs no caching, so the buffer is reset straight away.
            if (IsFull)
            {
                Clear();
            }
        }

        public uint ReadChunk(Segment dst, uint offsetInChunk)
        {
            if (offsetInChunk + dst.Size > Length)
            {
                throw new EWFDataError("chunkOffset + chunkLength > __LastChunkWrittenDataLength");
            }

            Segment.HLCopyMemory(dst.Data, __Data.Data + (int) offsetInChunk, (uint)dst.Size);
            return (uint)dst.Size;
        }

        public (uint writtenLength, bool isUncompressed) Write(Segment buffer, uint chunkOffset, ulong dataOffset)
        {
            // Writes may overlap or directly follow the cached bytes but not leave a gap; e.g.
            // with 100 bytes cached, offset 100 is allowed and 101 throws.
            if (chunkOffset > Length)
            {
                throw new EWFDataError("attempting to write to chunk over gap from last written data");
            }

            Segment.HLCopyMemory(__Data.Data + (int) chunkOffset, buffer.Data, (uint)buffer.Size);

            if (chunkOffset + buffer.Size > Length)
            {
                Length = chunkOffset + (uint) buffer.Size;
            }

            // Until the chunk is full nothing reaches the file, so (0, false) is returned.
            if (!IsFull)
            {
                return (0, false);
            }

            return Flush(dataOffset);
        }

        public void Dispose()
        {
            __Data.Dispose();
        }
    }
}
