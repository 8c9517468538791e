using System.Collections.Generic;

namespace EWFLib.L01.Sections.Categories.Subjects;

/// <summary>
/// Subjects category, kept as a tree of rows under its root.
/// </summary>
internal class SubjectsCategory : TreeCategory<SubjectsCategory, SubjectsCategoryEntry>
{
    private static readonly string[] TYPES = ["p", "n", "id", "nu", "co", "gu"];
    public const string ID = "sub";

    public SubjectsCategory(IReadOnlyList<string> types)
        : base(types, t => new SubjectsCategoryEntry(t))
    {
    }

    public static SubjectsCategory Create()
    {
        return new SubjectsCategory(TYPES);
    }

    public override string CategoryId => ID;
}
