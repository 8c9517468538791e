/*
 * Keeps the chunk offset table of one table section as a list of 32-bit offsets, which can be
 * released and read again from the file. A list created without a table offset starts empty in
 * memory and is filled by Add. A list created with an offset stays unloaded until the count or the
 * indexer is used. Then CheckAndReread calls Read and puts the stream position back. Write stores
 * the header and the entries at a new offset and remembers that offset. After that, TryDispose can
 * drop the list, and a later access reads it back from the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Common;

namespace EWFLib.Sections
{
    internal class ChunkOffsetList
    {
        private readonly EWFFileIo __IO;
        /// <summary>
        /// Null means "not loaded". It is only null when a table offset exists to load from, or
        /// after TryDispose.
        /// </summary>
        private List<uint> __ChunksOffsets;
        /// <summary>
        /// Null means the table has never been on disk. While it is null the list is the only copy
        /// of the offsets and cannot be released.
        /// </summary>
        private ulong? __TableOffset;

        public ChunkOffsetList(EWFFileIo io, ulong? tableOffset)
        {
            __IO = io;
            __TableOffset = tableOffset;
            if (!__TableOffset.HasValue)
            {
                __ChunksOffsets = new List<uint>();
            }
        }

        public uint NumberOfChunks
        {
            get
            {
                CheckAndReread();
                return (uint)__ChunksOffsets.Count;
            }
        }

        /// <summary>
        /// Both accessors load the list first, so indexing an unloaded list reads the table from
        /// the file. A setter change stays in memory until Write is called.
        /// </summary>
        public uint this[int index]
        {
            get
            {
                CheckAndReread();
                return __ChunksOffsets[index];
            }
            set
            {
                CheckAndReread();
                __ChunksOffsets[index] = value;
            }
        }

        /// <summary>
        /// Returns the field as it is, without loading it first, unlike NumberOfChunks and the
        /// indexer.
        /// </summary>
        public IReadOnlyList<uint> Chunks => __ChunksOffsets;


        /// <summary>
        /// The stream position is restored in the finally block, so a lazy read does not move the
        /// position that other readers or writers rely on, even when Read throws.
        /// </summary>
        private void CheckAndReread()
        {
            if (__ChunksOffsets != null)
            {
                return;
            }

            var originalPosition = __IO.Position;
            try
            {
                Read(out _);
            }
            finally
            {
                __IO.Position = originalPosition;
            }
        }

        /// <summary>
        /// Returns the bytes consumed, counting each 4-byte checksum read. Example: 3 entries gives 24
        /// + 4 + 12 + 4 = 44.
        /// </summary>
        public ulong Read(out ulong baseOffset)
        {
            if (!__TableOffset.HasValue)
            {
                throw new InvalidOperationException($"Cannot read table if {nameof(__TableOffset)} is not initialized");
            }

            var tableOffset = __TableOffset.Value;
            // The list is replaced before any reading. If a later step throws, the list holds only
            // the entries added so far.
            __ChunksOffsets = new List<uint>();

            __IO.Position = tableOffset;

            ulong bytesRead = 0;

            uint numberOfEntries;
            // The header holds the entry count as uint, then 4 unused bytes, then the base offset
            // as ulong. The rest of the 24 bytes is not parsed.
            using (var segment = __IO.AllocateReadWithChecksum(24))
            {
                var data = Helper.GetByteArray(segment);
                bytesRead += (ulong)data.Length + EWFFileIo.ADLER32_CHECKSUM_LEN;
                var reader = new BinaryReaderWriter(data);
                numberOfEntries = reader.Read<uint>();
                reader.SkipRead(4);
                baseOffset = reader.Read<ulong>();
            }

            // Bounds the count so that the byte size numberOfEntries * 4 + 4 fits in an int.
            // Integer division gives at most 536870910 entries, and 536870910 * 4 + 4 =
            // 2147483644.
            if (numberOfEntries > (int.MaxValue - 4) / 4)
            {
                throw new InvalidDataException($"Invalid number of table entries: {numberOfEntries}");
            }

            // An empty entry array is not written, so there is no array checksum to read.
            if (numberOfEntries == 0)
            {
                return bytesRead;
            }

            using (var segment = __IO.AllocateReadWithChecksum((int)numberOfEntries * 4 + 4))
            {
                // Setting the capacity once avoids repeated growth while adding up to
                // numberOfEntries items.
                __ChunksOffsets.Capacity = (int)numberOfEntries;
                var bytePositionToReadFrom = 0;
                for (var i = 0; i < numberOfEntries; ++i)
                {
                    // Each entry is read as a raw Int32 at byte offset i * 4, in the machine's
                    // byte order, and cast to uint.
                    __ChunksOffsets.Add((uint)Marshal.ReadInt32(segment.Data, bytePositionToReadFrom));
                    bytePositionToReadFrom += 4;
                }

                // Adds only the entry bytes plus one checksum length. For 3 entries that is 12 +
                // 4, on top of the 28 counted for the header.
                bytesRead += (ulong)bytePositionToReadFrom + EWFFileIo.ADLER32_CHECKSUM_LEN;
            }

            return bytesRead;
        }

        /// <summary>
        /// Returns the total reported by the one or two WriteWithChecksum calls. It writes the
        /// header and, only when entries exist, the entry array. It also records tableOffset, so
        /// the list can later be released and read back from there.
        /// </summary>
        public ulong Write(ulong tableOffset, ulong baseOffset)
        {
            if (__ChunksOffsets == null)
            {
                __ChunksOffsets = new List<uint>();
            }

            __TableOffset = tableOffset;

            __IO.Position = tableOffset;
            var writer = new BinaryReaderWriter();
            // The list is already non-null here, so NumberOfChunks does not trigger a read from
            // the file.
            writer.Write(NumberOfChunks);
            writer.SkipWrite(4);
            writer.Write(baseOffset);
            writer.SkipWrite(4);

            ulong bytesWritten;
            using (var segment = EWFHelper.GetSegment(writer.Data))
            {
                bytesWritten = __IO.WriteWithChecksum(segment);
            }

            // A list with no entries gets no entry block. This matches Read, which stops after the
            // header when the count is zero.
            if (NumberOfChunks > 0)
            {
                using (var segment = new Segment(NumberOfChunks * 4))
                {
                    for (var i = 0; i < NumberOfChunks; ++i)
                    {
                        // Writes each offset as a raw Int32 at byte i * 4, the same layout Read
                        // expects.
                        Marshal.WriteInt32(segment.Data, i * 4, (int)__ChunksOffsets[i]);
                    }

                    bytesWritten += __IO.WriteWithChecksum(segment);
                }
            }

            return bytesWritten;
        }

        public void Add(uint offset)
        {
            if (__ChunksOffsets == null)
            {
                __ChunksOffsets = new List<uint>();
            }

            __ChunksOffsets.Add(offset);
        }

        /// <summary>
        /// Releases the loaded offsets only when a table offset exists to read them back from. A
        /// list that has never been written keeps its data and returns false.
        /// </summary>
        public bool TryDispose()
        {
            if (!__TableOffset.HasValue)
            {
                return false;
            }

            __ChunksOffsets = null;
            return true;
        }

        /// <summary>
        /// Replaces this list's offsets with a clone of the other list's current field, without
        /// loading the other list first.
        /// </summary>
        public void LoadFrom(ChunkOffsetList list)
        {
            __ChunksOffsets = EWFHelper.Clone(list.__ChunksOffsets);
        }
    }
}
