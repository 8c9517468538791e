using System.Collections.Generic;

namespace EWFLib.L01.Sections.Categories.Subjects;

internal class SubjectsCategoryEntry : TreeEntry<SubjectsCategoryEntry>
{
    protected override string FirstLineUnknown => "0";

    /// <summary>
    /// Defaults are those of the root row of a stored subjects category.
    /// </summary>
    public SubjectsCategoryEntry(IReadOnlyList<string> types)
        : base(types, t => new SubjectsCategoryEntry(t))
    {
        SetString("co", "1 ");
        SetString("gu", ITreeCategory.MD5_NOT_SET_CHECKSUM);
    }
}
