using Common;

namespace EWFLib.Sections;

/// <summary>
/// Final image section
/// </summary>
internal class EWFDoneSection : EWFSection
{
    /// <summary>
    /// constructor, create done section specified by parameters
    /// </summary>
    /// <param name="sectionStart">Start section position in file</param>
    /// <param name="nextOffset">Next section position in file</param>
    /// <param name="size">Section size</param>
    public EWFDoneSection(UInt64 sectionStart, UInt64 nextOffset, UInt64 size) :
                base(SectionType.Done, sectionStart, nextOffset, size)
    {
    }

    /// <summary>
    /// Read done section, it holds no data
    /// </summary>
    /// <param name="io"></param>
    /// <param name="isUnknownFormat"></param>
    /// <exception cref="Exception"></exception>
    protected override void ReadSection(EWFFileIo io, out bool isUnknownFormat)
    {
        Check.NotNull(io);

        // The section has no body, so nothing is read past the descriptor.
        isUnknownFormat = false;
    }

    /// <summary>
    /// Write final ewf file section
    /// </summary>
    /// <param name="io"></param>
    /// <exception cref="Exception"></exception>
    /// <exception cref="InvalidOperationException"></exception>
    public override void Write(EWFFileIo io)
    {
        Check.NotNull(io);

        // Zero body length: the descriptor is the whole section, and its next offset is set to its
        // own start, so it points at itself rather than at a following section.
        WriteFinalizeSectionDescriptorWithNextOffset(0, SectionStart, io);
    }
}
