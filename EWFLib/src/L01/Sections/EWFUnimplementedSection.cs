/*
 * Section type with no handling: reading consumes nothing and reports a known format, and writing
 * outputs nothing.
 */
using EWFLib.Sections;

namespace EWFLib.L01.Sections;

internal class EWFUnimplementedSection : EWFSection
{
    public EWFUnimplementedSection(SectionType type, ulong start, ulong nextOffset, ulong size) : base(type, start, nextOffset, size)
    {
    }

    public override void Write(EWFFileIo io)
    {
    }

    protected override void ReadSection(EWFFileIo io, out bool isUnknownFormat)
    {
        isUnknownFormat = false;
    }
}
