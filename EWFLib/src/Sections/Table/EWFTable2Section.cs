using Common;

namespace EWFLib.Sections.Table;

/// <summary>
/// Table2 section implementation.
/// </summary>
internal sealed class EWFTable2Section : EWFTableSectionBase
{
    private readonly EWFTableSection __Table;

    /// <summary>
    /// Shares offsets and base offset with the given table section; it never keeps its own chunk
    /// list.
    /// </summary>
    public EWFTable2Section(EWFTableSection tableSection, ulong sectionStart, ulong nextOffset, ulong size)
        : base(true, sectionStart, nextOffset, size)
    {
        Check.NotNull(tableSection);
        __Table = tableSection;
    }

    /// <inheritdoc />
    public override ulong BaseOffset => __Table.BaseOffset;

    /// <inheritdoc />
    protected internal override ChunkOffsetList ChunksOffsets => __Table.ChunksOffsets;

    /// <inheritdoc />
    protected override void ReadSection(EWFFileIo io, out bool isUnknownFormat)
    {
        isUnknownFormat = false;
        // No need to to read anything, because table 2 only contains a copy of data stored in table1, plus a checksum.
        io.Position = NextOffset;
    }

    /// <summary>
    /// Initializes instances having no dimensions (just for creating).
    /// </summary>
    public static EWFTable2Section MakeWithoutDimensions(EWFTableSection tableSection) => new(
        tableSection, 0, 0, 0);
}
