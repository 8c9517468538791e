/*
 * Reads and writes one chunk of an EWF image. It finds the chunk's bytes through the table section
 * and the sectors section, and does I/O through the shared file object by setting its Position.
 * Compressed chunks are always decompressed from their start, while uncompressed ones are read in
 * place, with a checksum check on whole-chunk reads. A write covering the whole chunk goes
 * straight to WriteChunk; a partial write rereads the chunk into the caller-owned reread buffer,
 * overlays the new bytes and writes the whole chunk back. After a write, the sectors section's
 * written length and the table's compressed flag are updated.
 */
using Common;

using EWFLib.Exceptions;
using EWFLib.Sections;
using EWFLib.Sections.Table;

namespace EWFLib.Chunk
{
    internal class EWFChunk
    {
        protected readonly EWFFileIo __Io;
        protected readonly uint __ChunkSize;
        protected readonly EWFSectorsSection __Sectors;
        protected readonly EWFCompressionLevel __CompressionLevel;

        /// <summary>
        /// Scratch buffer supplied by the caller and reused by partial writes; it is sliced to the
        /// chunk's media size, so it must be at least that large.
        /// </summary>
        private readonly Segment __ReReadBuffer;
        protected readonly EWFTableSection __Table;
        protected readonly ulong __Index;

        public EWFChunk(EWFTableSection table, EWFSectorsSection sectors, ulong index, EWFFileIo io, uint chunkSize, EWFCompressionLevel compressionLevel, Segment reReadBuffer)
        {
            Check.NotNull(table, nameof(table));
            Check.NotNull(sectors, nameof(sectors));
            Check.NotNull(io, nameof(io));
            Check.NotNull(reReadBuffer, nameof(reReadBuffer));
            // Index may equal NumberOfChunks so a chunk just past the end can be appended, but any
            // larger index would leave a gap in the table.
            Check.Requires(index <= table.NumberOfChunks, "attempting to add chunk over gap from last chunk");

            __Io = io;
            __ChunkSize = chunkSize;
            __CompressionLevel = compressionLevel;
            __ReReadBuffer = reReadBuffer;
            __Sectors = sectors;
            __Table = table;
            __Index = index;
        }

        /// <summary>
        /// True for the final table entry, whose stored length ends at the end of the sectors
        /// section rather than at a following table offset.
        /// </summary>
        protected bool IsLast => __Index == __Table.NumberOfChunks - 1;
        private bool IsCompressed => __Table.GetIsCompressed((int) __Index);

        /// <summary>
        /// Gets an offset to the beginning of the chunk's data in the file
        /// 
        /// At the time of the reading the sectors section, we know the beginning of media data, and (by assumption) the
        /// first chunk is written there. So instead of relying on the offset stored in the __Table that might be broken 
        /// (e.g. in EWF-S01 files generated with Guidance tools: http://www.guidancesoftware.com/). We use media data 
        /// offset instead.
        /// </summary>
        public ulong DataOffset
        {
            get
            {
                if (__Index == 0)
                {
                    return __Sectors.MediaDataStartOffset;
                }

                return __Table.GetDataOffset((int) __Index);
            }
        }

        /// <summary>
        /// Gets length of data from a chunk
        /// </summary>
        public uint GetMediaSize(bool tryAllocate = false)
        {
            // For a compressed chunk the media size is only known after decompression, so the
            // chunk is decompressed into a temporary chunk-sized buffer and the stream position is
            // put back afterwards.
            if (IsCompressed)
            {
                var prevPos = __Io.Position;
                using var buffer = new Segment(__ChunkSize);
                var dataLength = GetReadLength();

                __Io.Position = DataOffset;
                // With tryAllocate the size comes from the buffer AllocateReadCompressed returns,
                // which is disposed before the method returns.
                if (tryAllocate)
                {
                    using (var allocated = __Io.AllocateReadCompressed(dataLength))
                    {
                        return (uint) allocated.Size;
                    }
                }

                var result = __Io.ReadCompressed(buffer, dataLength, 0, __ChunkSize);
                __Io.Position = prevPos;
                return result;
            }

            // Uncompressed chunks store their data followed by an Adler-32 checksum, so the media
            // size is the stored length minus the checksum length.
            return GetReadLength() - EWFFileIo.ADLER32_CHECKSUM_LEN;
        }

        /// <summary>
        /// Stored length is the distance to the next chunk's table offset, or for the last chunk to
        /// the end of the sectors section; e.g. offsets 5000 and 37772 give 32772 bytes.
        /// </summary>
        private uint GetReadLength()
        {
            var currentDataOffset = __Table.GetDataOffset((int) __Index);

            ulong nextDataOffset = IsLast
                ? __Sectors.SectionStart + __Sectors.Size
                : __Table.GetDataOffset((int) __Index + 1);

            return (uint) (nextDataOffset - currentDataOffset);
        }

        public virtual uint Read(Segment buffer, uint offsetInChunk = 0)
        {
            Check.NotNull(buffer, nameof(buffer));

            // Decompression always starts at the chunk's beginning; offsetInChunk is passed to
            // ReadCompressed to select the requested part.
            if (IsCompressed)
            {
                __Io.Position = DataOffset;
                return __Io.ReadCompressed(buffer, GetReadLength(), offsetInChunk, __ChunkSize);
            }

            __Io.Position = DataOffset + offsetInChunk;
            // Only a read of the complete chunk from offset 0 includes and verifies the trailing
            // checksum; partial reads copy raw bytes from DataOffset plus the offset, up to the
            // buffer size.
            if (offsetInChunk == 0 && buffer.Size == __ChunkSize)
            {
                return __Io.ReadWithChecksum(buffer, GetReadLength()) - EWFFileIo.ADLER32_CHECKSUM_LEN;
            }
            return __Io.ReadRaw(buffer);
        }

        public uint Write(Segment buffer, uint offsetInChunk = 0)
        {
            Check.NotNull(buffer, nameof(buffer));

            // Example: with a 32768-byte chunk, offset 32000 and a 1000-byte buffer reach 33000
            // and are rejected.
            if (offsetInChunk + buffer.Size > __ChunkSize)
            {
                throw new System.ArgumentException("chunkOffset + chunkLength > __ChunkSize");
            }

            var (writtenLength, isUncompressed) = WriteInternal(buffer, offsetInChunk);
            AdjustWrittenLength(writtenLength);

            if (isUncompressed)
            {
                __Table.SetUncompressed((int) __Index);
            }

            // Returns the number of caller bytes accepted, not the number of bytes stored in the
            // file, which can differ after compression.
            return (uint)buffer.Size;
        }

        /// <summary>
        /// Overridable so an unfinished chunk can route writes through the last-chunk cache first.
        /// </summary>
        protected virtual (uint writtenLength, bool isUncompressed) WriteInternal(Segment buffer, uint offsetInChunk)
        {
            if (offsetInChunk == 0 && buffer.Size == __ChunkSize)
            {
                return __Io.WriteChunk(buffer, DataOffset, __CompressionLevel);
            }

            return WritePartially(buffer, offsetInChunk);
        }

        private (uint writtenLength, bool isUncompressed) WritePartially(Segment buffer, uint offsetInChunk)
        {
            __Io.Position = DataOffset;

            // Partial writes may only overwrite existing media bytes: the target range must end
            // within the chunk's current media size.
            var chunkReadLength = this.GetMediaSize();
            if (offsetInChunk + buffer.Size > chunkReadLength)
            {
                throw new EWFDataError("chunkOffset + chunkLength > chunkReadLength");
            }

            // Read-modify-write: the whole current chunk is read into the shared buffer, the
            // caller's bytes are copied over it at offsetInChunk, and the whole chunk is written
            // back at the configured compression level.
            var reReadBuffer = __ReReadBuffer.Slice(0, chunkReadLength);

            if (this.Read(reReadBuffer) != chunkReadLength)
            {
                throw new EWFDataError("error rereading chunk to modify");
            }

            Segment.HLCopyMemory(__ReReadBuffer.Data + (int) offsetInChunk, buffer.Data, (uint)buffer.Size);

            return __Io.WriteChunk(reReadBuffer, DataOffset, __CompressionLevel);
        }

        /// <summary>
        /// Reports to the sectors section how many bytes were stored for the chunk at this chunk's
        /// data offset.
        /// </summary>
        public void AdjustWrittenLength(ulong chunkWrittenLength)
        {
            __Sectors.AdjustWrittenLength(DataOffset, chunkWrittenLength);
        }
    }
}
