/*
 * Volume section, built on the shared volume-data base with its flag set to true.
 */
namespace EWFLib.Sections;

/// <summary>
/// Volume section implementation.
/// </summary>
internal class EWFVolumeSection : EWFVolumeDataSection
{
    public EWFVolumeSection(ulong sectionStart, ulong nextOffset, ulong size) : base(true, sectionStart, nextOffset, size)
    {
    }
}
