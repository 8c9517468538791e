/*
 * Maps a contiguous range of segment media data onto fixed-size chunks listed in a table section,
 * and grows that range as writes reach past its end. Read and Write subtract StartOffset from the
 * segment offset. They then split the request into a partial first chunk, whole chunks and a
 * partial tail, and pass each piece to the chunk that GetChunk returns. While the portion is open
 * and last in the portion list, its last chunk is handled as a not-flushed chunk backed by the
 * last-chunk cache. FinalizePortion flushes that chunk and writes the sectors, table and table2
 * sections in that order. RepairPortion rebuilds the table from saved chunk offsets and then
 * writes the sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using EWFLib.Chunk;
using EWFLib.Exceptions;
using EWFLib.Sections.Table;
using EWFLib.Sections;

namespace EWFLib
{
    /// <summary>
    /// Receives the portion list, I/O object, last-chunk cache and re-read buffer from its creator.
    /// IsLast compares this instance with the last entry of that list by reference.
    /// </summary>
    internal class EWFPortion 
    {
        private readonly EWFFileIo __Io;
        private readonly uint __ChunkSize;
        private readonly EWFTable2Section __Table2;
        /// <summary>
        /// Holds the bytes of the trailing chunk that has not been flushed yet. It is cleared after
        /// each parallel compressed batch and reloaded by InitializeLastPortion.
        /// </summary>
        private readonly LastChunkCache __LastChunkCache;
        /// <summary>
        /// Upper bound for PortionMediaSize. Writes to an open portion are clipped to it, and
        /// IsFull reports when it has been reached.
        /// </summary>
        private readonly ulong __MaxPortionMediaDataSize;
        private readonly EWFCompressionLevel __CompressionLevel;
        private readonly Segment __ReReadBuffer;
        private readonly List<EWFPortion> __PortionList;
        /// <summary>
        /// Largest number of whole chunks that Write sends through the parallel compression path at
        /// once. Longer runs are written one chunk at a time.
        /// </summary>
        private readonly uint __ParallelMaxChunksInOneBlock;
        private readonly EWFSectorsSection __Sectors;

        public EWFPortion(EWFTableSection table, EWFTable2Section table2, EWFSectorsSection sectors, ulong startOffset, ulong startChunk, int index, EWFFileIo io, uint chunkSize, bool isFinalized, LastChunkCache lastChunkCache, ulong maxPortionMediaDataSize, EWFCompressionLevel compressionLevel, Segment reReadBuffer, List<EWFPortion> portionList, uint parallelMaxChunksInOneBlock)
        {
            Check.NotNull(table, "");
            Check.NotNull(sectors, "");
            Check.NotNull(reReadBuffer, "");
            Table = table;
            __Table2 = table2;
            __Sectors = sectors;
            StartOffset = startOffset;
            StartChunk = startChunk;
            Index = index;
            IsFinalized = isFinalized;
            __LastChunkCache = lastChunkCache;
            __MaxPortionMediaDataSize = maxPortionMediaDataSize;
            __CompressionLevel = compressionLevel;
            __ReReadBuffer = reReadBuffer;
            __PortionList = portionList;
            __ParallelMaxChunksInOneBlock = parallelMaxChunksInOneBlock;
            __Io = io;
            __ChunkSize = chunkSize;
            // Computed last because it calls GetChunk, which reads IsFinalized, the portion list
            // and the table, sectors and I/O fields set above.
            PortionMediaSize = CalculateTableMediaSize();
        }

        public EWFTableSection Table { get; }

        public ulong StartChunk { get; }

        public ulong StartOffset { get; }

        public int Index { get; }

        public bool IsFinalized { get; private set; }

        public ulong PortionMediaSize { get; private set; }

        public bool IsFull
            => PortionMediaSize >= __MaxPortionMediaDataSize;

        private bool IsLast => __PortionList.LastOrDefault() == this;

        public ulong WrittenLenght => __Sectors.WrittenLength;

        private ulong CalculateTableMediaSize()
        {
            // Every chunk before the last holds a full chunk size, so the size is LastChunkIndex
            // full chunks plus the bytes in the last chunk. For example, 3 chunks of 32768 bytes
            // with 100 bytes in the last give 2*32768+100 = 65636.
            if (Table.NumberOfChunks <= 0) return 0;
            var bytesInLast = GetLastChunk().GetMediaSize();

            return (ulong) Table.LastChunkIndex * __ChunkSize + bytesInLast;
        }

        private EWFChunk GetChunk(ulong index)
        {
            // Only the trailing chunk of an open portion that is last in the list can still sit in
            // the last-chunk cache, so only that chunk is wrapped as not flushed.
            if (!IsFinalized && IsLast && index + 1 >= Table.NumberOfChunks)
            {
                return new EWFChunkNotFlushed(Table, __Sectors, index, __Io, __ChunkSize, __LastChunkCache, __CompressionLevel, __ReReadBuffer);
            }

            return new EWFChunk(Table, __Sectors, index, __Io, __ChunkSize, __CompressionLevel, __ReReadBuffer);

        }

        public EWFChunk GetLastChunk()
            => GetChunk(Table.NumberOfChunks - 1);

        private ulong GetChunkIndex(ulong portionOffset)
            => portionOffset / __ChunkSize;

        private bool IsCompressed => __CompressionLevel != EWFCompressionLevel.None;

        public uint Read(Segment buffer, ulong offsetInSegment)
        {
            Check.NotNull(buffer, nameof(buffer));

            var offsetInPortion = GetOffsetInPortion(offsetInSegment);
            // Reads are clipped to the bytes already in the portion, so a buffer larger than the
            // remainder gets fewer bytes than its size.
            var length = (uint)Math.Min(buffer.Size, GetRemainingForRead(offsetInPortion));
            (var firstChunk, var offset, var firstLength, var chunksToRead, var lastLength, var bytesInLast) = CalculateRequestLayout(offsetInPortion, length);

            // CalculateRequestLayout leaves the whole-chunk count and the tail length at zero.
            // They are derived here from the bytes left after the first chunk.
            if (bytesInLast > 0)
            {
                chunksToRead = bytesInLast / __ChunkSize;
                lastLength = (uint)(bytesInLast % __ChunkSize);
            }

            var bytesRead = 0u;

            if (firstLength > 0)
                bytesRead += GetChunk(firstChunk++).Read(buffer.Slice(bytesRead, firstLength), offset);

            if (chunksToRead > 0)
                for (ulong i = 0; i < chunksToRead; i++)
                    bytesRead += GetChunk(firstChunk++).Read(buffer.Slice(bytesRead, __ChunkSize));

            if (lastLength > 0)
                bytesRead += GetChunk(firstChunk).Read(buffer.Slice(bytesRead, lastLength));

            // A short read from any chunk makes the total differ from the clipped length, and this
            // is raised as a data error instead of returning a partial count.
            if (bytesRead != length)
                throw new EWFDataError(offsetInPortion, length, "request length and bytes read mismatch");

            return bytesRead;
        }

        private ulong GetRemainingForRead(ulong offsetInPortion)
            => PortionMediaSize - offsetInPortion;

        public uint Write(Segment buffer, ulong offsetInSegment)
        {
            Check.NotNull(buffer, nameof(buffer));

            var offsetInPortion = GetOffsetInPortion(offsetInSegment);
            // GetRemainingForWrite throws for a finalized compressed portion or for a gap.
            // Otherwise the length is clipped either to the existing data or to the portion
            // maximum.
            var length = (uint)Math.Min(buffer.Size, GetRemainingForWrite(offsetInPortion));

            if (offsetInPortion > PortionMediaSize)
                throw new EWFDataError("request would result in a gap");

            (var firstChunk, var offset, var firstLength, var chunksToWrite, var lastLength, var bytesInLast) =  CalculateRequestLayout(offsetInPortion, length);

            if (bytesInLast > 0)
            {
                chunksToWrite = (uint)(bytesInLast / __ChunkSize);
                lastLength = (uint)(bytesInLast % __ChunkSize);
            }

            var bytesWritten = 0u;

            if (firstLength > 0)
                bytesWritten += GetChunk(firstChunk++).Write(buffer.Slice(bytesWritten, firstLength), offset);

            if (chunksToWrite > 0)
            {
                // Runs of whole chunks are compressed together when compression is on and the run
                // is within the parallel limit. This path appends new table entries instead of
                // addressing firstChunk, so firstChunk is advanced by the count afterwards to
                // reach the tail.
                if (__CompressionLevel != EWFCompressionLevel.None && chunksToWrite <= __ParallelMaxChunksInOneBlock)
                {
                    bytesWritten += WriteCompressedChunksInParallel(buffer.Slice(bytesWritten, (uint)(chunksToWrite * __ChunkSize)), firstChunk);
                    firstChunk += chunksToWrite;
                }
                else
                {
                    for (ulong i = 0; i < chunksToWrite; i++)
                        bytesWritten += GetChunk(firstChunk++).Write(buffer.Slice(bytesWritten, __ChunkSize));
                }
            }

            if (lastLength > 0)
                bytesWritten += GetChunk(firstChunk).Write(buffer.Slice(bytesWritten, lastLength));

            if (bytesWritten != length)
                throw new EWFDataError("request length and bytes written mismatch");

            // Only writes that reach past the current end grow PortionMediaSize. Overwrites inside
            // the existing data leave it unchanged.
            if (offsetInPortion + (ulong)length > PortionMediaSize)
                PortionMediaSize = offsetInPortion + length;

            return bytesWritten;
        }

        /// <summary>
        /// With chunk size 32768, offset 40000 and length 70000, this gives firstChunk 1, offset
        /// 7232, firstLength 25536 and bytesInLast 44464. Callers split the 44464 bytes into one
        /// whole chunk and an 11696-byte tail.
        /// </summary>
        private (ulong firstChunk, uint offset, uint firstLength, ulong chunksToRead, uint lastLength, ulong bytesInLast) CalculateRequestLayout(ulong offsetInPortion, uint requestLength)
        {
            var firstChunk = GetChunkIndex(offsetInPortion);
            var offset = (uint) (offsetInPortion - firstChunk * __ChunkSize);
            var firstLength = (uint) Math.Min(__ChunkSize - offset, requestLength);
            var bytesInLast = requestLength - firstLength;
            ulong chunksToRead = 0;
            uint lastLength = 0;

            return (firstChunk, offset, firstLength, chunksToRead, lastLength, bytesInLast);
        }

        private ulong GetRemainingForWrite(ulong offsetInPortion)
        {
            // A finalized portion accepts overwrites only within its existing data and only
            // without compression. An open portion can grow up to the maximum from any offset that
            // is not past its current end.
            if (IsFinalized)
                return IsCompressed ?
                    throw new EWFDataError("cannot random write to file with compression enabled") :
                    GetRemainingForRead(offsetInPortion);

            return offsetInPortion > PortionMediaSize ?
                throw new EWFDataError("request would result in a gap") :
                __MaxPortionMediaDataSize - offsetInPortion;
        }

        private ulong GetOffsetInPortion(ulong offsetInSegment)
            => offsetInSegment - StartOffset;
        
        private EWFChunk CreateNewChunk(bool isCompressed)
        {
            // An empty table paired with a non-empty sectors section is rejected before any offset
            // is appended.
            if (Table.NumberOfChunks == 0 && __Sectors.WrittenLength != 0)
                throw new EWFException("Sectors.WrittenLength must be zero if Table sections contains no chunks.");
                        
            Table.AppendChunkOffset(__Sectors, isCompressed);

            return new EWFChunkNotFlushed(Table, __Sectors, Table.LastChunkIndex, __Io, __ChunkSize, __LastChunkCache, __CompressionLevel, __ReReadBuffer);

        }

        /// <summary>
        /// Splits the buffer into chunk-sized slices for the I/O object to compress. The callback
        /// appends one table entry per compressed item with its stored length, then returns the
        /// data offset of the chunk at startChunkIndex.
        /// </summary>
        private uint WriteCompressedChunksInParallel(Segment buffer, ulong startChunkIndex)
        {
            Check.Requires(buffer.Size != 0, "numberOfChunks must be > 0");
            Check.Requires(buffer.Size % __ChunkSize == 0, "");

            var numberOfChunks = (int)(buffer.Size / __ChunkSize);

            var chunks = new List<Segment>(numberOfChunks);
            for (uint i = 0; i < numberOfChunks; i++) 
                chunks.Add(buffer.Slice(i * __ChunkSize, __ChunkSize));                           
            
            __Io.WriteCompressedParallel(chunks, __CompressionLevel, compressedData =>
            {
                foreach (var item in compressedData)
                    CreateNewChunk(item.IsCompressed).AdjustWrittenLength(item.Length);
                
                return GetChunk(startChunkIndex).DataOffset;
            });

            // Emptied after every parallel batch. The return value counts every whole chunk of the
            // buffer as written.
            __LastChunkCache.Clear();

            return Convert.ToUInt32(numberOfChunks * __ChunkSize);
        }

        public void InitializeLastPortion()
        {
            // A portion already over its maximum stays finalized. Otherwise it is reopened and its
            // last chunk is loaded into the cache, so later writes continue that chunk.
            if (PortionMediaSize > __MaxPortionMediaDataSize)
                return;

            IsFinalized = false;

            __LastChunkCache.Initialize(GetLastChunk());
        }

        /// <summary>
        /// GetLastChunk yields a not-flushed chunk only while the portion is open and last in the
        /// list. In any other case nothing is flushed here.
        /// </summary>
        private void FinalizeLastNotFlushedChunk()
        {
            (GetLastChunk() as EWFChunkNotFlushed)?.FinalizeChunk();
        }

        public void FinalizePortion()
        {
            // Once the sections have been written, repeated calls do nothing.
            if (IsFinalized) return;

            FinalizeLastNotFlushedChunk();
            FinalizeSectorsAndTables();
        }

        public void RepairPortion(EWFSave save)
        {
            var chunksOffsets = save.ChunksOffsets.ToList();
            // Counts whole chunks, plus one for a partial tail when no cached tail was saved. For
            // example, a portion size of 100000 with chunk size 32768 gives 3, plus 1 for the
            // 1696-byte remainder when the cache is empty.
            var needed = (uint)(save.PortionSize / __ChunkSize) + (save.LastChunkCache.Length == 0 && (save.PortionSize % __ChunkSize) > 0 ? 1 : 0);

            // some corner case
            if (chunksOffsets.Count <= needed)
                needed = (uint)(save.ChunksOffsets.Count - 1);

            // The most significant bit is cleared from each saved offset, so chunk lengths come
            // from plain differences between offsets.
            chunksOffsets = chunksOffsets.Select(i => EWFHelper.CheckMsb(i) ? EWFHelper.ClearMsb(i) : i).ToList();

            // Each length is taken from a pair of consecutive offsets, which is why needed is
            // capped at Count - 1 above.
            for (var i = 0u; i < needed; i++)
            {
                var length = chunksOffsets[(int)i + 1] - chunksOffsets[(int)i];
                // A stored length other than a raw chunk plus its Adler-32 checksum marks the
                // chunk as compressed.
                CreateNewChunk(length != __ChunkSize + EWFFileIo.ADLER32_CHECKSUM_LEN).AdjustWrittenLength(length);
            }

            if (save.LastChunkCache.Length != 0)
            {
                // The cached tail gets its own table entry, flagged by the portion's compression
                // setting. Its bytes are written through the last-chunk cache at that entry's data
                // offset, and FinalizePortion then flushes it.
                CreateNewChunk(IsCompressed);
                var buffer = new Segment(save.LastChunkCache.Length);
                buffer.FillFrom(save.LastChunkCache);

                __LastChunkCache.Write(buffer, 0, Table.GetDataOffset((int) needed));

                FinalizePortion();
            }
            else
            {
                // Without a cached tail, every chunk is already in the table, so only the sections
                // are written.
                FinalizeSectorsAndTables();
            }
        }

        private void FinalizeSectorsAndTables()
        {
            if (IsFinalized) return;

            // Order matters here. The table section starts where the sectors section ends and
            // table2 starts after the table, so each start position is known only after the
            // section before it is written.
            __Sectors.Write(__Io);

            Table.SectionStart = __Sectors.NextOffset;
            Table.Write(__Io);

            __Table2.SectionStart = Table.NextOffset;
            __Table2.Write(__Io);

            IsFinalized = true;
        }
    }
}
