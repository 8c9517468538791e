using Common;

namespace EWFLib.Sections.Table;

/// <summary>
/// Section with section entries.
/// </summary>
internal abstract class EWFTableSectionBase : EWFSection
{
    /// <summary>
    /// Allows derived classes to access <see cref="Table.ChunkOffsetList" /> in a consistent maner
    /// </summary>
    protected internal abstract ChunkOffsetList ChunksOffsets { get; }

    /// <summary>
    /// The isTable2 flag picks the section type that is written into the descriptor.
    /// </summary>
    protected EWFTableSectionBase(bool isTable2, ulong sectionStart, ulong nextOffset, ulong size)
        : base(isTable2 ? SectionType.Table2 : SectionType.Table, sectionStart, nextOffset, size)
    {
    }

    /// <summary>
    /// Gets or sets the base offset.
    /// </summary>
    public virtual ulong BaseOffset { get; set; }

    /// <summary>
    /// Null until the section has a position; the table starts after the 76-byte descriptor.
    /// </summary>
    internal ulong? TableOffset => SectionStart > 0
        ? SectionStart + SECTION_DESCRIPTOR_SIZE
        : null;

    /// <inheritdoc />
    public override void Write(EWFFileIo io)
    {
        Check.NotNull(io);
        SetPosAfterSectionDescriptor(io);

        // Calculate new checksum
        var writtenLength = ChunksOffsets.Write(TableOffset!.Value, BaseOffset);

        WriteFinalizeSectionDescriptor(writtenLength, io);
    }
}
