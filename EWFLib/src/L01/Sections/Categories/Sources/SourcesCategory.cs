using System.Collections.Generic;
using System.Globalization;

namespace EWFLib.L01.Sections.Categories.Sources;

/// <summary>
/// Sources category: the devices and image files that the logical entries were taken from, one
/// entry each under the root.
/// </summary>
internal class SourcesCategory : TreeCategory<SourcesCategory, SourcesCategoryEntry>
{
    private static readonly string[] TYPES =
        ["p", "n", "id", "ev", "do", "loc", "se", "mfr", "mo", "tb", "lo", "po", "ah", "sh", "gu", "pgu", "aq", "ip", "si", "ma", "dt"];
    public const string ID = "srce";

    public SourcesCategory(IReadOnlyList<string> types)
        : base(types, t => new SourcesCategoryEntry(t))
    {
    }

    public static SourcesCategory Create()
    {
        return new SourcesCategory(TYPES);
    }

    public override string CategoryId => ID;

    /// <summary>
    /// Adds one source entry per device, numbered from 1 in the order given, each with the same
    /// evidence number and acquisition time (Unix seconds).
    /// </summary>
    public void Fill(string evidenceNumber, string acquisitionDateTime, List<L01SourceDevice> devices)
    {
        foreach (var device in devices)
        {
            var entry = new SourcesCategoryEntry(Types)
            {
                Id = (RootEntry.Entries.Size + 1).ToString(CultureInfo.InvariantCulture),
                Name = device.Name,
                Location = device.Location,
                TotalBytes = device.SizeInBytes,
                EvidenceNumber = evidenceNumber,
                AcquisitionDateTime = acquisitionDateTime
            };
            if (device is L01SourceDeviceDisk disk)
            {
                entry.Model = disk.Model;
                entry.Serial = disk.Serial;
            }

            RootEntry.Entries.Add(entry);
        }
    }

    public IEnumerable<SourcesCategoryEntry> GetSources()
    {
        return RootEntry.Entries.All;
    }
}
