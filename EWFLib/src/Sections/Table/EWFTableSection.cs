using EWFLib.Exceptions;
using Common;

namespace EWFLib.Sections.Table;

/// <summary>
/// Table section implementation.
/// </summary>
internal sealed class EWFTableSection : EWFTableSectionBase
{
    private readonly ChunkOffsetListProvider __ChunkOffsetListProvider;

    /// <summary>
    /// Largest offset that still leaves the most significant bit free for the compression flag.
    /// </summary>
    public const uint MAX_TABLE_DATA_OFFSET = 0x7FFFFFFF;

    public EWFTableSection(ChunkOffsetListProvider chunkOffsetListProvider, ulong sectionStart, ulong nextOffset, ulong size)
        : base(false, sectionStart, nextOffset, size)
    {
        Check.NotNull(chunkOffsetListProvider);
        __ChunkOffsetListProvider = chunkOffsetListProvider;
        // Starts at zero; a read replaces it with the value stored in the file.
        BaseOffset = 0;
    }

    /// <inheritdoc />
    protected internal override ChunkOffsetList ChunksOffsets => __ChunkOffsetListProvider.Get(this);

    /// <summary>
    /// Gets the number of chunks.
    /// </summary>
    public uint NumberOfChunks => ChunksOffsets.NumberOfChunks;

    /// <summary>
    /// Gets the chunk index of the last chunk.
    /// </summary>
    public uint LastChunkIndex => ChunksOffsets.NumberOfChunks - 1;

    /// <inheritdoc />
    protected override void ReadSection(EWFFileIo io, out bool isUnknownFormat)
    {
        Check.NotNull(io);
        isUnknownFormat = false;

        // The section descriptor takes 76 bytes and is counted before the table content.
        ulong readBytes = SECTION_DESCRIPTOR_SIZE;
        readBytes += ChunksOffsets.Read(out var baseOffset);
        BaseOffset = baseOffset;

        // A mismatch means the offset list did not consume exactly the declared section size.
        if (readBytes != Size)
            throw new EWFParseException(EWFHelper.ErrorMsg("incorrect section content size", nameof(ReadSection)));
    }

    /// <summary>
    /// Appends an offset.
    /// </summary>
    public void AppendChunkOffset(EWFSectorsSection sectors, bool isCompressed)
    {
        Check.NotNull(sectors);
        // The chunk offset is relative to BaseOffset and must fit in an int, otherwise checked
        // throws OverflowException. Example: start 1000 plus written 500 minus base 200 gives
        // 1300.
        var diff = checked((int)(unchecked(sectors.MediaDataStartOffset + sectors.WrittenLength) - BaseOffset));

        // The most significant bit marks a compressed chunk, so offsets must stay below 2^31.
        if (isCompressed)
            ChunksOffsets.Add(EWFHelper.SetMsb((uint)diff));
        else
            ChunksOffsets.Add(EWFHelper.ClearMsb((uint)diff));
    }

    /// <summary>
    /// Gets the data offset of a chunk.
    /// </summary>
    public ulong GetDataOffset(int chunkIndex) => BaseOffset + EWFHelper.ClearMsb(ChunksOffsets[chunkIndex]);

    /// <summary>
    /// Checks if a chunk is compressed.
    /// </summary>
    public bool GetIsCompressed(int chunkIndex) => EWFHelper.CheckMsb(ChunksOffsets[chunkIndex]);

    /// <summary>
    /// Sets a chunk to uncompressed state.
    /// </summary>
    public void SetUncompressed(int chunkIndex) => ChunksOffsets[chunkIndex] = EWFHelper.ClearMsb(ChunksOffsets[chunkIndex]);

    /// <summary>
    /// Initializes instances having no dimensions (just for creating).
    /// </summary>
    public static EWFTableSection MakeWithoutDimensions(ChunkOffsetListProvider chunkOffsetListProvider) => new(
        chunkOffsetListProvider, 0, 0, 0);
}
