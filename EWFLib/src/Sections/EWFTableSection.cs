/*
 * Holds one table or table2 section: a list of 32-bit chunk entries, each an offset relative to
 * BaseOffset whose most significant bit flags a compressed chunk. The entry list is obtained from
 * a ChunkOffsetListProvider on every access, keyed by this section. Reading sets BaseOffset and
 * checks the section size, writing stores the list after the section descriptor, and the accessors
 * add or clear the flag bit when converting between entries and absolute offsets.
 */
using System;
using Common;
using EWFLib.Exceptions;

namespace EWFLib.Sections
{
    /// <summary>
    /// Pairs a cached item with the time it was last used.
    /// </summary>
    class CachedEntry<T>
    {
        public T Item { get; set; }

        public DateTime LastUsed { get; set; }
    }

    class EWFTableSection : EWFSection
    {
        readonly ChunkOffsetListProvider __ChunkOffsetListProvider;

        /// <summary>
        /// Largest entry value that leaves the compression-flag bit clear.
        /// </summary>
        public const UInt32 MAX_TABLE_DATAOFFSET = 0x7fffffff; // === 2147483647

        public EWFTableSection(bool isTable2, ulong sectionStart, ulong nextOffset, ulong size, ChunkOffsetListProvider chunkOffsetListProvider)
            : base(isTable2 ? SectionType.Table2 : SectionType.Table, sectionStart, nextOffset, size)
        {
            __ChunkOffsetListProvider = chunkOffsetListProvider;
            // Stays 0 until ReadSection or ImportSection sets it.
            BaseOffset = 0;
        }

        ChunkOffsetList ChunksOffsets => __ChunkOffsetListProvider.Get(this);

        public UInt32 NumberOfChunks => (UInt32)ChunksOffsets.NumberOfChunks;

        public ulong BaseOffset { get; set; }

        /// <summary>
        /// Null for a section built with SectionStart 0, so WriteSection, which uses .Value, throws
        /// InvalidOperationException on such a section.
        /// </summary>
        internal ulong? TableOffset => SectionStart > 0
            ? new ulong?(SectionStart + 76ul)
            : null;

        protected override void ReadSection(EWFFileIo io, out bool isUnknownFormat)
        {
            Check.NotNull(io, nameof(io));
            isUnknownFormat = false;
            // Read reports the list's byte length; adding 76 must give the size recorded for the
            // section.
            var computedSize = 76ul + ChunksOffsets.Read(out var baseOffset);

            BaseOffset = baseOffset;

            if (computedSize != Size)
                throw new EWFParseException(EWFHelper.ErrorMsg("incorrect section content size", nameof(ReadSection)));
        }

        public override void WriteSection(EWFFileIo io)
        {
            Check.NotNull(io, nameof(io));

            SetPosAfterSectionDescriptor(io);

            // The list is written 76 bytes past the section start, and its returned length is
            // passed on so the descriptor is finalised with the real size.
            var size = ChunksOffsets.Write(TableOffset.Value, BaseOffset);

            WriteFinalizeSectionDescriptor(size, io);
        }

        public void ImportSection(EWFTableSection table)
        {
            Check.Requires(table != null, nameof(table));
            BaseOffset = table.BaseOffset;
            // Copies both the base and every entry, so the imported offsets resolve to the same
            // absolute positions.
            ChunksOffsets.LoadFrom(table.ChunksOffsets);
        }

        public void AppendChunkOffset(ulong offset, bool isCompressed)
        {
            // Inside checked, an offset below BaseOffset or more than 2147483647 above it throws
            // OverflowException. Example: BaseOffset 0x1000, offset 0x1800 gives 0x800, stored
            // compressed as 0x80000800.
            var rawChunkOffset = checked((int)(offset - BaseOffset));

            if (isCompressed)
                ChunksOffsets.Add(EWFHelper.SetMsb((uint)rawChunkOffset));
            else
                ChunksOffsets.Add(EWFHelper.ClearMsb((uint)rawChunkOffset));
        }

        public ulong GetDataOffset(int chunkIndex)
        {
            // Strips the flag before adding the base: 0x80000800 with base 0x1000 gives 0x1800.
            return BaseOffset + EWFHelper.ClearMsb(ChunksOffsets[chunkIndex]);
        }

        public bool GetIsCompressed(int chunkIndex)
        {
            return EWFHelper.CheckMsb(ChunksOffsets[chunkIndex]);
        }

        public void SetUncompressed(int chunkIndex)
        {
            // Clears only the flag; the chunk's offset stays the same.
            ChunksOffsets[chunkIndex] = EWFHelper.ClearMsb(ChunksOffsets[chunkIndex]);
        }

        /// <summary>
        /// Start, next offset and size are all 0, so TableOffset is null until the section is built
        /// with real dimensions.
        /// </summary>
        public static EWFTableSection MakeWithoutDimensions(ChunkOffsetListProvider chunkOffsetListProvider, bool isTable2 = false)
        {
            return new EWFTableSection(isTable2, 0, 0, 0, chunkOffsetListProvider);
        }
    }
}
