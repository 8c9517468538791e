/*
 * Extends chunk handling for the chunk a writer is appending, keeping partial data for the last
 * chunk in a LastChunkCache until it is full or finalized. Writing to the index just past the
 * table's end appends a table entry. Full-chunk writes go straight to the file and empty the
 * cache, while partial writes to the last chunk build up in the cache. Reads are served from the
 * cache while it holds unflushed data, and FinalizeChunk must be called to store a partly filled
 * last chunk.
 */
using Common;

using EWFLib.Exceptions;
using EWFLib.Sections;
using EWFLib.Sections.Table;

namespace EWFLib.Chunk
{
    /// <summary>
    /// A chunk that was created by a writer app and was not yet finalized by the app.
    ///
    /// Currently expects the consumer to call <see cref="FinalizeChunk"/> explicitly.
    /// </summary>
    internal class EWFChunkNotFlushed : EWFChunk
    {
        private readonly LastChunkCache __LastChunkCache;

        public EWFChunkNotFlushed(EWFTableSection table, EWFSectorsSection sectors, ulong index, EWFFileIo io, uint chunkSize, LastChunkCache lastChunkCache, EWFCompressionLevel compressionLevel, Segment reReadBuffer)
            : base(table, sectors, index, io, chunkSize, compressionLevel, reReadBuffer)
        {
            __LastChunkCache = lastChunkCache;
        }

        protected override (uint writtenLength, bool isUncompressed) WriteInternal(Segment buffer, uint offsetInChunk)
        {
            // Only a write starting at offset 0 may create a new chunk; the table entry, with its
            // compressed flag taken from the compression level, is added before DataOffset is
            // used.
            if (IsNewChunk()) // new chunk
            {
                if (offsetInChunk > 0)
                {
                    throw new EWFDataError("attempting to write to chunk over gap from last written data");
                }

                __Table.AppendChunkOffset(__Sectors, __CompressionLevel != EWFCompressionLevel.None);
                __LastChunkCache.IsFlushed = false;
            }

            if (offsetInChunk == 0 && buffer.Size == __ChunkSize)
            {
                __LastChunkCache.Clear();
                return __Io.WriteChunk(buffer, DataOffset, __CompressionLevel);
            }

            // Partial writes to the last chunk go to the cache, which reports zero written bytes
            // until it fills and flushes itself.
            if (!__LastChunkCache.IsFlushed && IsLast)
            {
                return __LastChunkCache.Write(buffer, offsetInChunk, DataOffset);
            }

            return base.WriteInternal(buffer, offsetInChunk);
        }

        private bool IsNewChunk()
        {
            return __Index == __Table.NumberOfChunks;
        }

        public override uint Read(Segment buffer, uint offsetInChunk = 0)
        {
            Check.NotNull(buffer, nameof(buffer));

            // While the cache holds unflushed data, reads come from it and must lie within the
            // bytes cached so far.
            if (!__LastChunkCache.IsFlushed)
            {
                return __LastChunkCache.ReadChunk(buffer, offsetInChunk);
            }

            return base.Read(buffer, offsetInChunk);
        }

        public void FinalizeChunk()
        {
            if (__LastChunkCache.Length <= 0)
            {
                return;
            }

            var (writtenLength, isUncompressed) = __Io.WriteChunk(__LastChunkCache.Data, DataOffset, __CompressionLevel);

            if (isUncompressed)
            {
                __Table.SetUncompressed((int) __Table.NumberOfChunks - 1);
            }

            AdjustWrittenLength(writtenLength);
            __LastChunkCache.Clear();
        }
    }
}
