/*
 * Stores and retrieves a linear media byte stream as fixed-size chunks spread over portions. Each
 * portion pairs a sectors section with a table section, followed by a table2 copy, and the table
 * records every chunk's file offset and compressed flag. The constructor derives the chunk size,
 * builds the portion list with cumulative start chunks and offsets, and reopens the last portion
 * for appending when it is under the size cap. ReadData and WriteData find the portion holding an
 * offset, split the range into a partial first chunk, whole middle chunks and a partial last
 * chunk, and move each chunk through the shared EWFFileIo. The newest chunk of the open portion
 * stays in memory until it fills or FinalizeData writes it together with the sectors, table and
 * table2 headers; with compression only appending at the end is allowed, without it finalized data
 * can be rewritten in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using EWFLib.Exceptions;
using EWFLib.Sections;

namespace EWFLib
{
    /// <summary>
    /// Chunk reads and writes set __IO.Position before each file access and keep the pending-chunk
    /// state in this object, so two operations interleaved on one instance would disturb each
    /// other's position and buffered chunk.
    /// </summary>
    internal class EWFData : IDisposable
    {
        /// <summary>
        /// Upper bound on a chunk size accepted by the constructor, 8 MiB.
        /// </summary>
        private const int       MAX_CHUNK_SIZE     = 8388608;
        /// <summary>
        /// Starting size for the power-of-two search used when only one chunk exists and no volume
        /// section gives the size.
        /// </summary>
        private const int       DEFAULT_CHUNK_SIZE = 32768;
        /// <summary>
        /// Portions in section order; each one's StartOffset and StartChunk equal the sums of
        /// PortionMediaSize and chunk counts of the portions before it.
        /// </summary>
        private readonly List<EWFPortion>   __PortionList;
        private readonly SectionList        __SectionList;
        /// <summary>
        /// Holds the bytes of the last chunk of the open portion while it is not yet full; valid
        /// only up to __LastChunkWrittenDataLength and only while __IsLastChunkFlushed is false.
        /// </summary>
        private readonly Segment            __LastChunkWrittenData;
        /// <summary>
        /// Scratch chunk buffer for the read-modify-write of a partial rewrite in WriteChunk.
        /// </summary>
        private readonly Segment            __ReReadBuffer;
        private readonly int                __CompressionLevel;
        private readonly bool               __IsCompressed;
        /// <summary>
        /// Cap on a portion's decompressed media bytes, from CalculateMaxPortionDataSize; writes
        /// that reach it continue in a new portion.
        /// </summary>
        private readonly uint               __MaxPortionMediaDataSize;
        private readonly int                __ChunkSize;
        private readonly EWFFileIo          __IO;
        /// <summary>
        /// Number of whole chunks that may go through the parallel compressor in one call; stays 0
        /// until InitParallelWrite, so the parallel path is never taken before then.
        /// </summary>
        private          int                __ParallelMaxChunksInOneBlock;
        private          int                __LastChunkWrittenDataLength;
        /// <summary>
        /// True when no partial chunk is pending in memory, so the last table entry already matches
        /// the file contents.
        /// </summary>
        private          bool               __IsLastChunkFlushed;
        private          ulong              __NextChunkOffset; // points at the end of the data written, not at the end of the section

        /// <summary>
        /// Order matters: __IO must be set before the portion list is built, because measuring each
        /// table's last chunk reads from the file, and __ChunkSize must be known before the portion
        /// list, the buffers and the portion cap are computed. The last portion is reopened only
        /// after the buffers and the cap exist.
        /// </summary>
        public EWFData(SectionList sectionList, int compressionLevel, EWFFileIo io)
        {
            // read chunk size from volume or table
            Check.Requires(sectionList != null, "sectionList");
            Check.Requires(io != null     , "io");

            __SectionList           = sectionList;
            __CompressionLevel      = compressionLevel;
            // A level of zero or below disables compression for all new chunks.
            __IsCompressed          = compressionLevel > 0;
            __IO                    = io;

            __ChunkSize             = DetermineChunkSize(sectionList);
            __PortionList           = MakePortionList(sectionList);
            // Accepts 1 through 8388608 bytes; the chunk-sized buffers below are allocated only
            // after this check passes.
            if (__ChunkSize <= 0 || __ChunkSize > MAX_CHUNK_SIZE) {
                throw new EWFDataError("Invalid chunk size: " + __ChunkSize);
            }

            // Both buffers are one chunk long, since each holds at most one decompressed chunk.
            __LastChunkWrittenData  = new Segment(__ChunkSize);
            __ReReadBuffer          = new Segment(__ChunkSize);
            __LastChunkWrittenDataLength = 0;
            __NextChunkOffset       = 0;
            __MaxPortionMediaDataSize = CalculateMaxPortionDataSize();

            __IO.InitializeBuffers((uint)__ChunkSize);

            InitializeLastPortion();
        }

        /// <summary>
        /// Total decompressed bytes: the sum of PortionMediaSize at load, raised whenever a write
        /// ends past it.
        /// </summary>
        public ulong MediaSize { get; private set; }

        /// <summary>
        /// Sums the table entry counts of all portions, widened to long before summing.
        /// </summary>
        public long ChunkCount
        {
            get {
                return __PortionList.Select(x => x.Table.NumberOfChunks).Select(x => (long)x).Sum();
            }
        }

        /// <summary>
        /// Prefers the volume section's bytes per sector times sectors per chunk, e.g. 512 x 64 =
        /// 32768. Without it, chunk 0 of the first table is measured: with several chunks that size
        /// is taken directly, since only a last chunk can be short. With a single chunk the result
        /// is the smallest power-of-two multiple of 32768 that holds it, e.g. 40000 bytes gives
        /// 65536 and 20000 gives 32768. A missing table or sectors section throws
        /// EWFVerificationException.
        /// </summary>
        private int DetermineChunkSize(SectionList sectionList)
        {
            // read chunk size from the volume section, if available
            var volume = sectionList.Get<EWFVolumeDataSection>().FirstOrDefault();
            if (volume != null) {
                return (int)(volume.BytesPerSector * volume.SectorsPerChunk);
            }

            var table      = sectionList.Get<EWFTableSection>  ().FirstOrDefault();
            var sectors    = sectionList.Get<EWFSectorsSection>().FirstOrDefault();
            if (table == null || sectors == null) {
                throw new EWFVerificationException();
            }

            // try with default size
            var decompressedSize = GetChunkTableMediaSize(table, sectors, 0, true);
            if (table.NumberOfChunks > 1) {
                return decompressedSize;
            }

            // only one chunk: try to find minimal valid size
            var chunkSize = DEFAULT_CHUNK_SIZE;
            while (decompressedSize > chunkSize) {
                chunkSize *= 2;
            }

            return chunkSize;
        }

        /// <summary>
        /// Fits as many whole chunks into 2 GiB as possible when each stored chunk also carries 4
        /// extra bytes, then returns their media bytes. For 32768-byte chunks: 2147483648 / 32772 =
        /// 65528 chunks, times 32768 = 2147221504 bytes.
        /// </summary>
        private uint CalculateMaxPortionDataSize()
        {
            // keep opened file size to be less than max EWF size (2G here),
            // so file segments of that size should be placed to another media anyway
            // the final media size depends on compression ratio and block size

            return (uint)((2048L * 1024 * 1024L) / (__ChunkSize + 4) * __ChunkSize);
        }

        /// <summary>
        /// Returns the decompressed size of one chunk. The stored span runs from the chunk's offset
        /// to the next entry's offset, or for the last chunk to the end of the sectors section.
        /// Uncompressed chunks are that span minus 4 trailing bytes; compressed ones have to be
        /// read and decompressed. With tryAllocate the IO allocates the decompressed data and its
        /// size is returned, and __IO.Position is then left at the chunk instead of being restored.
        /// </summary>
        private int GetChunkTableMediaSize(EWFTableSection table, EWFSectorsSection sectors, uint chunkIndex, bool tryAllocate = false)
        {
            Check.Requires(table != null, "table");
            Check.Requires(sectors != null, "sectors");

            var dataOffset = table.GetDataOffset((int)chunkIndex);
            var isCompressed = table.GetIsCompressed((int)chunkIndex);
            var isLast = chunkIndex == table.NumberOfChunks - 1;
            ulong nextDataOffset = 0;
            if (!isLast) {
                nextDataOffset = table.GetDataOffset((int)chunkIndex + 1);
            }

            if (isCompressed)
            {
                // we can't easily read the size from the table unfortunately, we need to read and decompress 
                var oldPosition = __IO.Position;
                using (var buffer = new Segment(__ChunkSize))
                {
                    var toRead = (int)(isLast ? (sectors.SectionStart + sectors.Size) - dataOffset
                                          : nextDataOffset - dataOffset);
                    // Moves the shared IO; only the non-allocating path below puts the earlier
                    // position back.
                    __IO.Position = dataOffset;
                    if (tryAllocate) {
                        using (var temp = __IO.AllocateReadCompressed(toRead))
                        {
                            return (int)temp.Size;
                        }
                    }

                    var read = __IO.ReadCompressed(buffer, toRead, 0, __ChunkSize, 0, __ChunkSize, false);
                    __IO.Position = oldPosition;
                    return read;
                }
            }

            if (isLast) {
                // Example: a sectors section starting at 1000 with size 5000 and a last chunk at
                // 4000 gives 6000 - 4000 - 4 = 1996 data bytes.
                return (int)((sectors.SectionStart + sectors.Size) - dataOffset - 4);
            }
            return (int)(nextDataOffset - dataOffset - 4);
        }

        /// <summary>
        /// Returns the stored byte count of a chunk, trailing 4 bytes or compressed form included,
        /// by the same offset difference as GetChunkTableMediaSize but with nothing subtracted.
        /// </summary>
        private static ulong GetChunkTableReadLength(EWFTableSection table, EWFSectorsSection sectors, uint chunkIndex)
        {
            var isLast = chunkIndex == table.NumberOfChunks - 1;
            var dataOffset = table.GetDataOffset((int)chunkIndex);

            if (isLast) {
                return sectors.SectionStart + sectors.Size - dataOffset;
            }
            return table.GetDataOffset((int)chunkIndex + 1) - dataOffset;
        }

        /// <summary>
        /// Rejects stored lengths under 4 bytes or over maxDataLength plus 4, so an uncompressed
        /// read never exceeds one chunk buffer.
        /// </summary>
        private int GetUncompressedChunkReadLength(EWFTableSection table, EWFSectorsSection sectors, uint chunkIndex, int maxDataLength)
        {
            var readLength = GetChunkTableReadLength(table, sectors, chunkIndex);
            if (readLength < 4 || readLength > (ulong)maxDataLength + 4) {
                throw new EWFDataError("Invalid chunk length in table: " + readLength);
            }
            return (int)readLength;
        }

        /// <summary>
        /// Pairs the i-th table with the i-th sectors section; Table sections are used when any
        /// exist, otherwise the Table2 copies. Differing counts throw EWFVerificationException.
        /// Start chunk and offset accumulate: two portions of 1000 full 32768-byte chunks start at
        /// chunk 0, offset 0 and at chunk 1000, offset 32768000, and MediaSize becomes 65536000.
        /// </summary>
        private List<EWFPortion> MakePortionList(SectionList sectionList)
        {
            var tables      = sectionList.Get<EWFTableSection>().Where(x => x.Type == SectionType.Table ). ToList();
            var tables2     = sectionList.Get<EWFTableSection>().Where(x => x.Type == SectionType.Table2).ToList();
            var sectors     = sectionList.Get<EWFSectorsSection>()                                        .ToList();
            var portionList = new List<EWFPortion>();

            var tableList = tables.Count > 0 ? tables : tables2;
            if (tableList.Count != sectors.Count) {
                throw new EWFVerificationException();
            }

            ulong startOffset = 0;
            ulong startChunk  = 0;
            for (int i = 0; i < tableList.Count; ++i)
            {
                var portion = MakePortion(sectors[i], tableList[i], startChunk, startOffset, i, true);

                MediaSize += portion.PortionMediaSize;
                portionList.Add(portion);

                startChunk  += tableList[i].NumberOfChunks;
                startOffset += portion.PortionMediaSize;
            }

            return portionList;
        }

        /// <summary>
        /// Reopens the last portion for appending. It is marked unfinalized, __NextChunkOffset is
        /// set to the end of its last stored chunk, and that chunk's decompressed bytes are loaded
        /// into __LastChunkWrittenData, checksum-verified when uncompressed. A portion already over
        /// the cap stays finalized, so the next append at the end creates a new portion.
        /// </summary>
        private void InitializeLastPortion()
        {
            // if there are portions
            //   and if last one is not finalized
            //   and it is not too big for new entries
            // then pick it up and configure to interact with it

            var lastPortion = __PortionList.LastOrDefault();
            if (lastPortion == null || lastPortion.PortionMediaSize > __MaxPortionMediaDataSize) {
                return;
            }

            lastPortion.IsFinalized = false;

            var lastChunkNumber = lastPortion.Table.NumberOfChunks - 1;
            bool isCompressed;
            ulong dataOffset;
            GetIsCompressedDataOffset(lastPortion.Table, lastChunkNumber, out isCompressed, out dataOffset);
            __IO.Position = dataOffset;
            var readLength = GetChunkTableReadLength(lastPortion.Table, lastPortion.Sectors, lastChunkNumber);
            // The next appended chunk starts right after this chunk's stored bytes.
            __NextChunkOffset = dataOffset + readLength;
            if (isCompressed) {
                __LastChunkWrittenDataLength = __IO.ReadCompressed(__LastChunkWrittenData, (int)readLength, 0, __ChunkSize, 0, __ChunkSize, false);
            }
            else {
                // ReadWithChecksum counts the 4 trailing bytes, so they are subtracted to get the
                // data length.
                __LastChunkWrittenDataLength = __IO.ReadWithChecksum(__LastChunkWrittenData, 0, GetUncompressedChunkReadLength(lastPortion.Table, lastPortion.Sectors, lastChunkNumber, __ChunkSize)) - 4;
            }

            // A full last chunk needs no further appending, so it counts as flushed and the next
            // write opens a new table entry. A partial one stays pending in memory, with
            // __IsLastChunkFlushed still at its default false.
            if (__LastChunkWrittenDataLength == __ChunkSize) {
                __LastChunkWrittenDataLength = 0;
                __IsLastChunkFlushed = true;
            }
        }

        /// <summary>
        /// Every chunk but the last is taken as full, so the media size is (count - 1) full chunks
        /// plus the measured last one. Example: 10 chunks of 32768 whose last holds 1000 bytes
        /// gives 9 x 32768 + 1000 = 295912. An empty table gives 0.
        /// </summary>
        private ulong CalculateTableMediaSize(EWFTableSection table, EWFSectorsSection sectors)
        {
            Check.Requires(table != null, "table");
            Check.Requires(sectors != null, "sectors");

            if (table.NumberOfChunks <= 0) {
                return 0;
            }

            var lastChunkMediaSize = GetChunkTableMediaSize(table, sectors, table.NumberOfChunks - 1, false);
            return ((table.NumberOfChunks - 1) * (ulong)__ChunkSize + (ulong)lastChunkMediaSize);
        }

        private EWFPortion MakePortion(EWFSectorsSection sectors, EWFTableSection table, ulong startChunk, ulong startOffset, int index, bool isFinalized)
        {
            // Tables can be big and contain many entries (list of chunk addresses), so diving them
            // into smaller portions has 2 main advantages: fast access, small allocations.
            // Besides, decompressed media data size in a portion is constrained to 2G (less in fact),
            // so it can be stored in file with fixed size chunks in FileSystem compressed form.

            return new EWFPortion {
                Sectors         = sectors,
                Index           = index,
                IsFinalized     = isFinalized,
                StartChunk      = startChunk,
                StartOffset     = startOffset,
                Table           = table,
                PortionMediaSize = CalculateTableMediaSize(table, sectors)
            };
        }

        /// <summary>
        /// Finalizes the previous portion first, so its headers are on file before the new sectors
        /// section starts. It then appends a new sectors, table and table2 triple to the section
        /// list, with both tables based at the new sectors section's data start. The new portion
        /// continues the chunk numbering and media offset where the previous one ended, or starts
        /// at zero.
        /// </summary>
        private EWFPortion CreateNewPortion()
        {
            // The new sectors section is placed at this section's NextOffset.
            var lastSection     = __SectionList.Last();

            // write current portion to file before anything else
            if (__PortionList.Count > 0) {
                FinalizeLastDataPortion();
            }

            // initialize sectors, table and table2 sections for the new portion
            var sectors = EWFSection.MakeWithoutDimensions<EWFSectorsSection>(SectionType.Sectors, lastSection.NextOffset);
            var table   = EWFTableSection.MakeWithoutDimensions(__IO.ChunksOffsetsListProvider, false);
            table.BaseOffset = sectors.MediaDataStartOffset;
            var table2  = EWFTableSection.MakeWithoutDimensions(__IO.ChunksOffsetsListProvider, true);
            table2.BaseOffset = sectors.MediaDataStartOffset;

            // section layout must be sectors, table, table2 in this order
            __SectionList.Add(sectors);
            __SectionList.Add(table);
            __SectionList.Add(table2);

            EWFPortion newPortion;
            var lastPortion     = __PortionList.LastOrDefault();
            if (lastPortion != null) {
                newPortion = MakePortion(sectors, table, lastPortion.StartChunk  + lastPortion.Table .NumberOfChunks,
                                                         lastPortion.StartOffset + lastPortion.PortionMediaSize, 
                                                         lastPortion.Index + 1,
                                                         false);
            }
            else {
                newPortion = MakePortion(sectors, table, 0, 0, 0, false);
            }
            __PortionList.Add(newPortion);

            return newPortion;
        }

        /// <summary>
        /// Returns the first portion whose cumulative end lies beyond offset, and in leftMost the
        /// last portion ending at or before it. Example with sizes 100 and 50: offset 120 returns
        /// the second with leftMost the first; offset 150, the exact end, returns null with
        /// leftMost the second, which signals an append.
        /// </summary>
        private EWFPortion FindPortionForWrite(ulong offset, out EWFPortion leftMost)
        {
            leftMost = null;
            ulong sum = 0;
            foreach (var portion in __PortionList) {
                sum += portion.PortionMediaSize;
                if (sum > offset) {
                    return portion;
                }
                leftMost = portion;
            }
            return null;
        }

        /// <summary>
        /// Same cumulative search as FindPortionForWrite, also reporting whether the match is the
        /// final portion, because only that portion can hold the in-memory pending chunk.
        /// </summary>
        private EWFPortion FindPortionForRead(ulong offset, out bool isCurrentPortionLast)
        {
            ulong sum = 0;
            int counter = 0;
            isCurrentPortionLast = false;
            foreach (var portion in __PortionList) {
                sum += portion.PortionMediaSize;
                if (sum > offset) {
                    if (counter == __PortionList.Count - 1) {
                        isCurrentPortionLast = true;
                    }
                    return portion;
                }
                counter++;
            }
            return null;
        }

        /// <summary>
        /// Writes the pending partial chunk at the file offset already recorded in the last table
        /// entry. The entry is marked uncompressed if compression would have enlarged the chunk,
        /// and the sectors section's written length is extended. The pending state is then cleared
        /// and __NextChunkOffset reset to 0.
        /// </summary>
        private void FinalizeLastNonFullChunkInLastPortion(EWFPortion lastPortion)
        {
            // if this is not the case, no need to do anything at all
            if (lastPortion == null || lastPortion.IsFinalized || __LastChunkWrittenDataLength <= 0) {
                return;
            }

            ulong       chunkFileOffset;
            // write one more chunk which is awaiting, maybe not full yet
            bool        wasCompressed;
            bool        wasCompressedBigger;
            GetIsCompressedDataOffset(lastPortion.Table, lastPortion.Table.NumberOfChunks - 1, out wasCompressed, out chunkFileOffset);
            var bytesWritten = (ulong)WriteChunkToFile(__LastChunkWrittenData,
                                                       chunkFileOffset, 
                                                       0,
                                                       __LastChunkWrittenDataLength,
                                                       out wasCompressedBigger);

            if (wasCompressedBigger) {
                lastPortion.Table.SetUncompressed((int)lastPortion.Table.NumberOfChunks - 1);
            }

            lastPortion.Sectors.AdjustWrittenLength(chunkFileOffset, bytesWritten);

            __LastChunkWrittenDataLength = 0;
            __NextChunkOffset = 0;
            __IsLastChunkFlushed = true;
        }

        /// <summary>
        /// Finalizing order: the pending chunk, then the sectors section, then the table placed
        /// right after it, then table2, filled from the table and placed right after the table.
        /// table2 is taken as the section that follows the table in __SectionList, the layout
        /// CreateNewPortion produces; any other layout throws. An absent or already finalized
        /// portion is skipped, so repeat calls do nothing.
        /// </summary>
        private void FinalizeLastDataPortion()
        {
            var portion = __PortionList.LastOrDefault();
            if (portion == null || portion.IsFinalized) {
                return;
            }

            FinalizeLastNonFullChunkInLastPortion(portion);

            var section = portion.Sectors;
            section.WriteSection(__IO);

            var table = portion.Table;
            table.SectionStart = section.NextOffset;
            var table2 = __SectionList[__SectionList.IndexOf(table) + 1] as EWFTableSection;
            if (table2 == null) {
                throw new EWFDataError("wrong section layout: no table2 after table");
            }

            table.WriteSection(__IO);
            table2.ImportSection(table);
            table2.SectionStart = table.NextOffset;
            table2.WriteSection(__IO);

            portion.IsFinalized = true;
        }

        private void GetIsCompressedDataOffset(EWFTableSection table, ulong chunkIndex, out bool isCompressed, out ulong dataOffset)
        {
            isCompressed = table.GetIsCompressed((int)chunkIndex);
            dataOffset = table.GetDataOffset((int)chunkIndex);
        }

        /// <summary>
        /// Seeks the shared IO to fileOffset, writes one chunk and returns the bytes stored in the
        /// file. With compression the IO may store the chunk uncompressed when that is smaller and
        /// reports this through wasCompressedBigger; without compression the chunk is written with
        /// its checksum.
        /// </summary>
        private int WriteChunkToFile(Segment buffer, ulong fileOffset, int bufferOffset, int bufferLength, out bool wasCompressedBigger)
        {
            __IO.Position = fileOffset;

            // check compression available and is worthier, since compression is lossless, uncompressed chunks can be used.
            wasCompressedBigger = false;
            if (__IsCompressed)
            {
                return __IO.WriteCompressedUnlessBigger(buffer, bufferOffset, bufferLength, __CompressionLevel, out wasCompressedBigger);
            }

            return __IO.WriteWithChecksum(buffer, bufferOffset, bufferLength);
        }

        /// <summary>
        /// Handles an append at the exact end of the media, where FindPortionForWrite returns null.
        /// If the portion before that point is still open and under the cap, it becomes the current
        /// portion and previousPortion moves one step back. isCurrentPortionLast is true when the
        /// result is the final list entry, which also holds when both are null.
        /// </summary>
        private EWFPortion ReassignPortionsIfLastNotFull(EWFPortion currentPortion, ref EWFPortion previousPortion, out bool isCurrentPortionLast)
        {
            if (currentPortion == null &&
                previousPortion != null &&
                !previousPortion.IsFinalized &&
                previousPortion.PortionMediaSize < __MaxPortionMediaDataSize) 
            {
                // it is possible that a few parts of data would be written to one chunk sequentially
                // so accessing the last portion for write and trying to create new one would cause an error.
                // So if there are not finalized portions and previous one is not full yet, it could be used.
                currentPortion = previousPortion;

                var index = __PortionList.IndexOf(currentPortion) - 1;
                previousPortion = index >= 0 ? __PortionList[index] : null;
            }

            isCurrentPortionLast = __PortionList.LastOrDefault() == currentPortion;
            return currentPortion;
        }

        /// <summary>
        /// Writes what fits into the chosen portion, then makes a single recursive call for the
        /// remainder, so one request can cross one portion boundary; a second crossing hits the
        /// recursionDepth check. An offset equal to MediaSize appends, and any larger offset
        /// throws.
        /// </summary>
        private int WriteDataInternal(Segment buffer, ulong offset, uint length, byte recursionDepth)
        {
            Check.Requires(buffer != null, "buffer");
            if (recursionDepth > 1) {
                throw new EWFDataError("unknown error: recursionDepth > 1, recursionDepth = " + recursionDepth);
            }
            if (length > int.MaxValue) {
                throw new EWFDataError(offset, length, "request length exceeds allowed maximum");
            }
            if (offset > MediaSize) {
                throw new EWFDataError(offset, length, "request offset exceeds media size");
            }

            // find existing portion for write
            EWFPortion previousPortion;
            var currentPortion = FindPortionForWrite(offset, out previousPortion);
            bool isCurrentPortionLast;
            currentPortion = ReassignPortionsIfLastNotFull(currentPortion, ref previousPortion, out isCurrentPortionLast);

            // portion is missing, need to create one
            uint lengthAllowedToWriteInThisPortion;
            // No portion covers offset, so a new one is created, but only when offset is exactly
            // the end of the previous portion, or 0 when there are no portions.
            if (currentPortion == null) {
                if (previousPortion != null && offset > previousPortion.StartOffset + previousPortion.PortionMediaSize) {
                    throw new EWFDataError(offset, length, "request would result in a gap");
                }
                if (previousPortion == null && offset > 0) {
                    throw new EWFDataError(offset, length, "request would result in a gap");
                }

                // A new portion accepts up to the cap; the rest goes to the recursive call.
                lengthAllowedToWriteInThisPortion = Math.Min(length, __MaxPortionMediaDataSize);
                currentPortion = CreateNewPortion();
                isCurrentPortionLast = true;
            }
            // portion exists and finalized, must be uncompressed rewrite
            else if (currentPortion.IsFinalized) {
                if (__IsCompressed) {
                    throw new EWFDataError("cannot random write to file with compression enabled");
                }

                // A rewrite stays inside existing data: the length is cut to the bytes left in
                // this portion, e.g. a 1000-byte portion written at its offset 900 takes 100 bytes
                // here.
                lengthAllowedToWriteInThisPortion = (uint)Math.Min(length, currentPortion.PortionMediaSize - (offset - currentPortion.StartOffset));
            }
            // portion exists but not finalized, continue writing there
            else {
                // With compression a chunk can only be appended, so the offset inside the portion
                // must equal its current media size.
                if (__IsCompressed && offset - currentPortion.StartOffset != currentPortion.PortionMediaSize) {
                    throw new EWFDataError("cannot random write to file with compression enabled");
                }
                if (offset > currentPortion.StartOffset + currentPortion.PortionMediaSize) {
                    throw new EWFDataError(offset, length, "request would result in a gap");
                }

                // Capped so the portion never grows past __MaxPortionMediaDataSize, e.g. 100 bytes
                // written 40 bytes below the cap put 40 here and 60 into a new portion.
                lengthAllowedToWriteInThisPortion = (uint)Math.Min(length, __MaxPortionMediaDataSize - (offset - currentPortion.StartOffset));
            }

            // save length, write portion
            var requestedLength   = length;
            var bytesWritten      = WriteDataToPortion(currentPortion, buffer, offset - currentPortion.StartOffset, lengthAllowedToWriteInThisPortion, isCurrentPortionLast);
            var totalBytesWritten = (uint)bytesWritten;
            length = requestedLength - (uint)bytesWritten;

            // check all allowed length was written
            if (totalBytesWritten != lengthAllowedToWriteInThisPortion) {
                throw new EWFDataError(offset, length, "request length and bytes written mismatch");
            }

            // MediaSize advances only when the write extended the media.
            if (offset + lengthAllowedToWriteInThisPortion > MediaSize) {
                MediaSize = offset + lengthAllowedToWriteInThisPortion;
            }

            // if request length is greater than one allowed in this portion, write the remaining to new ones
            int recurisonResult;
            if (length > 0) {
                // The subsegment views the caller buffer past the bytes already written, so the
                // recursive call starts at the remainder.
                using (var subsegment = new Segment(buffer, totalBytesWritten)) {
                    recurisonResult = (int)totalBytesWritten + WriteDataInternal(subsegment, offset + totalBytesWritten, length, (byte)(recursionDepth + 1));
                }
            }
            else {
                return (int)totalBytesWritten;
            }
            return recurisonResult;
        }

        /// <summary>
        /// Splits the range into a partial first chunk, whole middle chunks and a partial last
        /// chunk. Example with 32768-byte chunks, portionOffset 40000 and length 100000: chunk 1 at
        /// offset 7232 takes 25536 bytes, chunks 2 and 3 take 32768 each, and chunk 4 takes 8928.
        /// bytesWritten counts caller bytes consumed and doubles as the buffer offset of the next
        /// chunk.
        /// </summary>
        private int WriteDataToPortion(EWFPortion portion, Segment buffer, ulong portionOffset, uint length, bool isCurrentPortionLast)
        {
            Check.Requires(buffer != null, "buffer");
            Check.Requires(portion != null, "portion");

            // An offset equal to the media size is allowed and appends.
            if (portionOffset > portion.PortionMediaSize) {
                throw new EWFDataError("request would result in a gap");
            }

            int  bytesWritten   = 0;

            // define which and how much chunks must be written
            var firstChunkIndex = portionOffset / (ulong)__ChunkSize;
            var remainingLength = (ulong)length;
            var offsetInChunk   = portionOffset - (firstChunkIndex * (ulong)__ChunkSize);
            var firstChunkBytes = Math.Min((ulong)__ChunkSize - offsetInChunk, length);

            // calculate how many chunks there are in the range
            ulong numberOfChunks  = 0;
            ulong lastChunkBytes = 0;
            remainingLength -= firstChunkBytes;
            if (remainingLength > 0)
            {
                numberOfChunks = remainingLength / (ulong)__ChunkSize;
                lastChunkBytes = remainingLength % (ulong)__ChunkSize;
            }

            // add the chunks
            var table   = portion.Table;
            var sectors = portion.Sectors;

            if (firstChunkBytes > 0) {
                bytesWritten += WriteChunk(buffer, table, sectors, isCurrentPortionLast, firstChunkIndex++, bytesWritten, (int)offsetInChunk, (int)firstChunkBytes);
            }
            if (numberOfChunks > 0)
            {
                // if parallel is on and at least one compressed chunk is full

                if (__IsCompressed && __ParallelMaxChunksInOneBlock >= (int)numberOfChunks)
                {
                    bytesWritten += WriteCompressedChunksInParallel(buffer, bytesWritten, (int)numberOfChunks, firstChunkIndex, sectors, table);
                    firstChunkIndex += numberOfChunks;
                }
                else
                {
                    for (ulong i = 0; i < numberOfChunks; i++) {
                        bytesWritten += WriteChunk(buffer, table, sectors, isCurrentPortionLast, firstChunkIndex++, bytesWritten, 0, __ChunkSize);
                    }
                }
            }
            if (lastChunkBytes > 0) {
                bytesWritten += WriteChunk(buffer, table, sectors, isCurrentPortionLast, firstChunkIndex, bytesWritten, 0, (int)lastChunkBytes);
            }

            if (bytesWritten != (int)length) {
                throw new EWFDataError("request length and bytes written mismatch");
            }

            // Grows the portion only when the write ends past its media size, so a rewrite inside
            // it leaves the size unchanged.
            if (portionOffset + length > portion.PortionMediaSize) {
                portion.PortionMediaSize = portionOffset + length;
            }

            return bytesWritten;
        }

        /// <summary>
        /// Copies chunkLength bytes, starting at chunkOffset inside a chunk, into buffer at
        /// bufferOffset and returns the count. The pending chunk of the final portion is served
        /// from memory, because the file does not hold its current bytes yet. Compressed chunks are
        /// read whole and decompressed, with only the requested range copied out. Uncompressed
        /// chunks are checksum-verified when read whole; a partial range is read raw without
        /// verification.
        /// </summary>
        private int ReadChunk(Segment buffer, EWFTableSection table, EWFSectorsSection sectors, bool isCurrentPortionLast, ulong chunkIndex, int bufferOffset, int chunkOffset, int chunkLength)
        {
            Check.Requires(buffer != null, "buffer");
            Check.Requires(table != null, "table");
            Check.Requires(sectors != null, "sectors");

            bool isCompressed;
            ulong chunkDataOffset;
            GetIsCompressedDataOffset(table, chunkIndex, out isCompressed, out chunkDataOffset);

            // last chunk in the last unfinalized section may be dirty and still in the memory, not written to file
            if (isCurrentPortionLast && !__IsLastChunkFlushed && chunkIndex == table.NumberOfChunks - 1)
            {
                // A read past the buffered length would return bytes never written.
                if (chunkOffset + chunkLength > __LastChunkWrittenDataLength) {
                    throw new EWFDataError("hunkOffset + chunkLength > __LastChunkWrittenDataLength");
                }
                Segment.HLCopyMemory(buffer.Data + bufferOffset, __LastChunkWrittenData.Data + chunkOffset, (uint)chunkLength);
                return chunkLength;
            }

            // all other cases can be handled through the access to the file
            if (isCompressed)
            {
                __IO.Position = chunkDataOffset;
                return __IO.ReadCompressed(buffer, 
                             (int)GetChunkTableReadLength(table, sectors, (uint)chunkIndex), 
                             chunkOffset, __ChunkSize,
                             bufferOffset, chunkLength, false);
            }
            else {
                // Uncompressed data sits at the entry offset, so a partial read can seek straight
                // to the wanted byte.
                __IO.Position = chunkDataOffset + (uint)chunkOffset;
                if ((chunkLength == 0 && chunkOffset == 0) || (chunkOffset == 0 && chunkLength == __ChunkSize)) {
                    // Subtracts the 4 checksum bytes counted by ReadWithChecksum.
                    return __IO.ReadWithChecksum(buffer, bufferOffset, GetUncompressedChunkReadLength(table, sectors, (uint)chunkIndex, __ChunkSize)) - 4;
                }
                return __IO.ReadRaw(buffer, bufferOffset, chunkLength);
            }
        }

        /// <summary>
        /// Requires the whole range to lie inside MediaSize. Reads to the end of the portion
        /// containing offset and gets the rest through one recursive call into the next portion, so
        /// a request crossing two boundaries throws.
        /// </summary>
        private int ReadDataInternal(Segment buffer, ulong offset, uint length, byte recursionDepth)
        {
            Check.Requires(buffer != null, "buffer");
            if (recursionDepth > 1) {
                throw new EWFDataError("unknown error: recursionDepth > 1, recursionDepth = " + recursionDepth);
            }
            if (length > int.MaxValue) {
                throw new EWFDataError(offset, length, "buffer length exceeds maximum");
            }
            if ((offset + length) > MediaSize) {
                throw new EWFDataError(offset, length, "request exceeds media size");
            }

            // find existing portion for read
            bool currentPortionLast;
            var currentPortion = FindPortionForRead(offset, out currentPortionLast);
            if (currentPortion == null) {
                throw new EWFDataError("portion does not exist");
            }

            // The length is cut to the bytes left in the portion, e.g. offset 950 in a portion
            // spanning 0 to 1000 reads 50 bytes here.
            var bytesRead      = (uint)ReadDataFromPortion(currentPortion, buffer, offset - currentPortion.StartOffset, (uint)Math.Min(length, currentPortion.PortionMediaSize - (offset - currentPortion.StartOffset)), currentPortionLast);
            length -= bytesRead;

            // if allowed length is under request length, more data is available in the next portion
            int recurisonResult;
            if (length > 0) {
                // Continues in a view of the buffer past the bytes already filled.
                using (var subsegment = new Segment(buffer, bytesRead)) {
                    recurisonResult = (int)bytesRead + ReadDataInternal(subsegment, offset + bytesRead, length, (byte)(recursionDepth + 1));
                }
            }
            else {
                return (int)bytesRead;
            }
            return recurisonResult;
        }

        /// <summary>
        /// Uses the same first, middle and last chunk split as WriteDataToPortion, always chunk by
        /// chunk, with bytesRead doubling as the destination offset.
        /// </summary>
        private int ReadDataFromPortion(EWFPortion portion, Segment buffer, ulong portionOffset, uint length, bool isCurrentPortionLast)
        {
            Check.Requires(buffer != null, "buffer");
            Check.Requires(portion != null, "portion");

            int bytesRead = 0;

            // define which and how much chunks must be read
            var firstChunkIndex = portionOffset / (ulong)__ChunkSize;
            var remainingLength = (ulong)length;
            var offsetInChunk   = portionOffset - (firstChunkIndex * (ulong)__ChunkSize);
            var firstChunkBytes = Math.Min((ulong)__ChunkSize - offsetInChunk, length);

            // calculate how many chunks there are in the range
            ulong numberOfChunks = 0;
            ulong lastChunkBytes = 0;
            remainingLength -= firstChunkBytes;
            if (remainingLength > 0)
            {
                numberOfChunks = remainingLength / (ulong)__ChunkSize;
                lastChunkBytes = remainingLength % (ulong)__ChunkSize;
            }

            // add the chunks
            var table = portion.Table;
            var sectors = portion.Sectors;
            if (firstChunkBytes > 0) {
                bytesRead += ReadChunk(buffer, table, sectors, isCurrentPortionLast, firstChunkIndex++, bytesRead, (int)offsetInChunk, (int)firstChunkBytes);
            }
            if (numberOfChunks > 0) {
                for (ulong i = 0; i < numberOfChunks; i++) {
                    bytesRead += ReadChunk(buffer, table, sectors, isCurrentPortionLast, firstChunkIndex++, bytesRead, 0, __ChunkSize);
                }
            }
            if (lastChunkBytes > 0) {
                bytesRead += ReadChunk(buffer, table, sectors, isCurrentPortionLast, firstChunkIndex, bytesRead, 0, (int)lastChunkBytes);
            }

            if (bytesRead != (int)length) {
                throw new EWFDataError(portionOffset, length, "request length and bytes read mismatch");
            }

            return bytesRead;
        }

        /// <summary>
        /// Writes chunkLength caller bytes to chunk chunkIndex at chunkOffset and returns
        /// chunkLength, not the stored byte count. A chunk index equal to the entry count appends a
        /// new table entry, which is allowed only from chunk offset 0. The first entry points at
        /// the sectors section's data start, later ones at __NextChunkOffset. The pending last
        /// chunk of the final portion is filled in memory and flushed when full; any other chunk is
        /// rewritten in the file, which compression forbids.
        /// </summary>
        private int WriteChunk(Segment buffer, EWFTableSection table, EWFSectorsSection sectors, bool isCurrentPortionLast, ulong chunkIndex, int bufferOffset, int chunkOffset, int chunkLength)
        {
            Check.Requires(buffer != null, "buffer");
            Check.Requires(table != null, "table");
            Check.Requires(sectors != null, "sectors");

            if (chunkOffset + chunkLength > __ChunkSize) {
                throw new ArgumentException("chunkOffset + chunkLength > __ChunkSize");
            }

            if (chunkIndex > table.NumberOfChunks) {
                throw new EWFDataError("attempting to add chunk over gap from last chunk");
            }

            if (chunkIndex == table.NumberOfChunks) {
                if (chunkOffset > 0) {
                    throw new EWFDataError("attempting to write to chunk over gap from last written data");
                }
                if (table.NumberOfChunks == 0) {
                    table.AppendChunkOffset(sectors.MediaDataStartOffset, __IsCompressed);
                }
                else {
                    table.AppendChunkOffset(__NextChunkOffset, __IsCompressed);
                }
                // A freshly added entry has no file contents yet, so it becomes the pending chunk.
                __IsLastChunkFlushed = false;
            }

            int  bytesWritten = 0;
            bool wasCompressedBigger = false;

            bool wasCompressed;
            ulong chunkOffsetInSectionsData;
            GetIsCompressedDataOffset(table, chunkIndex, out wasCompressed, out chunkOffsetInSectionsData);

            // last chunk is still awaiting to be written (not full), writing to memory if possible
            if (isCurrentPortionLast && !__IsLastChunkFlushed && chunkIndex == table.NumberOfChunks - 1)
            {
                // if new offset is spotted to the right (after last written data pos.), fail
                if (chunkOffset - __LastChunkWrittenDataLength > 0) {
                    throw new EWFDataError("attempting to write to chunk over gap from last written data");
                }

                // try to fill the memory with more data

                // not enough data to fill the chunk, continue writing to memory
                // or only partial chunk was written: continue to fill memory buffer
                if (chunkOffset > 0 || chunkLength < __ChunkSize)
                {
                    // filling memory
                    Segment.HLCopyMemory(__LastChunkWrittenData.Data + chunkOffset, buffer.Data + bufferOffset, (uint)chunkLength);
                    if (chunkOffset + chunkLength > __LastChunkWrittenDataLength) {
                        __LastChunkWrittenDataLength = chunkOffset + chunkLength;
                    }

                    // if memory buffer could be filled and saved to file, do it
                    if (chunkOffset + chunkLength == __ChunkSize) {
                        // Flushed to the offset recorded in its table entry; __NextChunkOffset
                        // then takes the IO position after the write, where the following chunk's
                        // entry will point.
                        bytesWritten += WriteChunkToFile(__LastChunkWrittenData,
                                                         chunkOffsetInSectionsData, 
                                                         0,
                                                         __ChunkSize,
                                                         out wasCompressedBigger);

                        __LastChunkWrittenDataLength = 0;
                        __NextChunkOffset = __IO.Position;
                        __IsLastChunkFlushed = true;
                    }
                }
                else {
                    // entire chunk was provided - can be just written to file without intermediate memory buffer filling
                    bytesWritten += WriteChunkToFile(buffer, chunkOffsetInSectionsData,
                                                     bufferOffset, chunkLength,
                                                     out wasCompressedBigger);

                    __LastChunkWrittenDataLength = 0;
                    __NextChunkOffset = __IO.Position;
                    __IsLastChunkFlushed = true;
                }
            }
            // last chunk was completed and saved, it is either uncompressed rewrite of some finalized portion, or some new portion is being filled
            else {
                if (__IsCompressed) {
                    throw new EWFDataError("cannot random write to file with compression enabled");
                }
                // entire chunk is written at once without intermediate triples memory copy
                if ((chunkOffset == 0 && chunkLength == 0) || (chunkOffset == 0 && chunkLength == __ChunkSize)) {
                    bytesWritten += WriteChunkToFile(buffer, chunkOffsetInSectionsData, 
                                                     bufferOffset, chunkLength, 
                                                     out wasCompressedBigger);
                }
                // less than whole chunk written at once, need to read it first an reduce time dispersion (reduce probability to read old header while writing new one)
                else {
                    __IO.Position = chunkOffsetInSectionsData;

                    // read the same chunk length as was before
                    var chunkReadLength = GetChunkTableMediaSize(table, sectors, (uint)chunkIndex, false);

                    if (chunkReadLength < 0 || chunkReadLength > __ChunkSize) {
                        throw new EWFDataError("Invalid chunk length in table: " + chunkReadLength);
                    }
                    if (chunkOffset + chunkLength > chunkReadLength) {
                        throw new EWFDataError("chunkOffset + chunkLength > chunkReadLength");
                    }

                    // Read-modify-write: the full existing chunk is loaded, the new bytes are
                    // patched in, and the same length is written back in one piece through
                    // WriteChunkToFile.
                    var bytesRead = ReadChunk(__ReReadBuffer, table, sectors, isCurrentPortionLast, chunkIndex, 0, 0, chunkReadLength);
                    if (bytesRead != chunkReadLength) {
                        throw new EWFDataError("error rereading chunk to modify");
                    }

                    // fill read data with requests data
                    Segment.HLCopyMemory(__ReReadBuffer.Data + chunkOffset, buffer.Data + bufferOffset, (uint)chunkLength);
                    bytesWritten += WriteChunkToFile(__ReReadBuffer, chunkOffsetInSectionsData, 
                                                     0, bytesRead, 
                                                     out wasCompressedBigger);
                }
            }

            // Extends the sectors section's written length to cover the bytes just stored at this
            // offset; a write kept in memory passes 0.
            sectors.AdjustWrittenLength(chunkOffsetInSectionsData, (ulong)bytesWritten);

            // The entry was appended as compressed; it is flipped when the IO stored the data
            // uncompressed.
            if (wasCompressedBigger) {
                table.SetUncompressed((int)chunkIndex);
            }

            return chunkLength;
        }

        /// <summary>
        /// Compresses numberOfChunks whole chunks of the caller buffer through the IO's parallel
        /// compressor, called with the IO positioned at __NextChunkOffset. Chunk i starts at
        /// bufferOffset + i x chunk size, e.g. offset 25536 with 3 chunks of 32768 gives 25536,
        /// 58304 and 91072. Each result appends a table entry at the running __NextChunkOffset,
        /// flagged compressed unless WasUncompressedBigger is set, and the offset then advances by
        /// its CompressedLength.
        /// </summary>
        private int WriteCompressedChunksInParallel(Segment buffer, int bufferOffset, int numberOfChunks, 
                                                    ulong startChunkIndex, EWFSectorsSection sectors, EWFTableSection table)
        {
            Check.Requires(numberOfChunks > 0, "numberOfChunks > 0");
            __IO.Position = __NextChunkOffset;
            
            var startOffsets = new List<int>(numberOfChunks);
            for (var i = 0; i < numberOfChunks; i++) {
                startOffsets.Add(bufferOffset + (i * __ChunkSize));
            }

            var chunks = __IO.CompressInParallel(buffer, startOffsets, (short)__CompressionLevel);

            chunks.ForEach(parallelChunk => {
                table.AppendChunkOffset(__NextChunkOffset, !parallelChunk.WasUncompressedBigger);
                __NextChunkOffset += parallelChunk.CompressedLength;
            });

            __IsLastChunkFlushed = true;
            __LastChunkWrittenDataLength = 0;
            bool isCompressed;
            ulong offset;
            GetIsCompressedDataOffset(table, (startChunkIndex + (ulong)numberOfChunks) - 1, out isCompressed, out offset);
            // The sectors written length is extended to the end of the last chunk of the batch.
            sectors.AdjustWrittenLength(offset, chunks[chunks.Count - 1].CompressedLength);

            // Returns caller bytes consumed, not the compressed total.
            return numberOfChunks * __ChunkSize;
        }

        /// <summary>
        /// Reads length media bytes at offset into buffer and returns the count; a shortfall
        /// anywhere throws instead of returning fewer bytes.
        /// </summary>
        public int ReadData(Segment buffer, ulong offset, uint length)
        {
            Check.Requires(buffer != null, "buffer");
            return ReadDataInternal(buffer, offset, length, 0);
        }

        /// <summary>
        /// Writes or appends length bytes at an offset no larger than MediaSize; data may stay in
        /// memory until its chunk fills or FinalizeData runs.
        /// </summary>
        public int WriteData(Segment buffer, ulong offset, uint length)
        {
            Check.Requires(buffer != null, "buffer");
            return WriteDataInternal(buffer, offset, length, 0);
        }

        /// <summary>
        /// Writes the pending chunk and the open portion's sectors, table and table2 sections. That
        /// portion is then finalized, so a later append at the end creates a new portion.
        /// </summary>
        public void FinalizeData()
        {
            FinalizeLastDataPortion();
        }

        /// <summary>
        /// Converts maxBlockSize to whole chunks, e.g. 1048576 / 32768 = 32, and passes the count
        /// to the IO; a block smaller than one chunk throws ArgumentException. After this,
        /// compressed writes whose middle span has at most that many whole chunks go through
        /// WriteCompressedChunksInParallel.
        /// </summary>
        public void InitParallelWrite(int maxBlockSize)
        {
            if (maxBlockSize < __ChunkSize) {
                throw new ArgumentException();
            }

            __ParallelMaxChunksInOneBlock = maxBlockSize / __ChunkSize;
            __IO.InitParallelWrite(__ParallelMaxChunksInOneBlock);
        }

        /// <summary>
        /// Frees only the two chunk buffers. The pending chunk and headers are written only by
        /// FinalizeData, so it has to run first for them to reach the file.
        /// </summary>
        public void Dispose()
        {
            __LastChunkWrittenData.Dispose();
            __ReReadBuffer.Dispose();
        }
    }
}
