using Common;

namespace EWFLib.Sections;

/// <summary>
/// Adli EWF section implementation.
/// </summary>
internal class EWFDataSection : EWFVolumeDataSection
{
    /// <summary>
    /// Passes false to the base, so this is the data variant of the shared volume/data section
    /// layout.
    /// </summary>
    public EWFDataSection(ulong sectionStart, ulong nextOffset, ulong size) : base(false, sectionStart, nextOffset, size)
    {
    }

    /// <summary>
    /// Imports properties from a <see cref="EWFVolumeSection"/> section.
    /// </summary>
    public EWFDataSection Import(EWFVolumeSection volumeData)
    {
        Check.Requires(volumeData != null, nameof(volumeData));

        // Clone instead of assigning, because this section can belong to multiple devices/delta segment
        Properties = EWFHelper.Clone(volumeData.Properties);
        return this;
    }
}
