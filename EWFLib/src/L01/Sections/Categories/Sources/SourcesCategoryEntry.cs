using System.Collections.Generic;

namespace EWFLib.L01.Sections.Categories.Sources;

internal class SourcesCategoryEntry : TreeEntry<SourcesCategoryEntry>
{
    protected override string FirstLineUnknown => "0";

    /// <summary>
    /// Defaults are those of a source with no offsets (-1), hashes or GUIDs set.
    /// </summary>
    public SourcesCategoryEntry(IReadOnlyList<string> types)
        : base(types, t => new SourcesCategoryEntry(t))
    {
        SetLong("lo", -1);
        SetLong("po", -1);
        SetString("ah", ITreeCategory.MD5_NOT_SET_CHECKSUM);
        SetString("sh", ITreeCategory.SHA1_NOT_SET_CHECKSUM);
        SetString("gu", ITreeCategory.MD5_NOT_SET_CHECKSUM);
        SetString("pgu", ITreeCategory.MD5_NOT_SET_CHECKSUM);
        SetString("ma", "000000000000");
        SetString("dt", "f");
    }

    public string Name
    {
        get => GetString("n", "");
        set => SetString("n", value);
    }

    public string Id
    {
        get => GetString("id", "");
        set => SetString("id", value);
    }

    public string EvidenceNumber
    {
        get => GetString("ev", "");
        set => SetString("ev", value);
    }

    public string Location
    {
        get => GetString("loc", "");
        set => SetString("loc", value);
    }

    public string Serial
    {
        get => GetString("se", "");
        set => SetString("se", value);
    }

    public string Model
    {
        get => GetString("mo", "");
        set => SetString("mo", value);
    }

    public long? TotalBytes
    {
        get => GetLong("tb");
        set => SetLong("tb", value);
    }

    public string AcquisitionDateTime
    {
        get => GetString("aq", "");
        set => SetString("aq", value);
    }
}
