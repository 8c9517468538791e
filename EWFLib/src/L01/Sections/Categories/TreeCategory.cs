using System;
using System.Collections.Generic;
using System.Globalization;

namespace EWFLib.L01.Sections.Categories;

/// <summary>
/// A category whose rows form a tree under one root row: id, "entries count\tunknown", the type
/// names, then the root entry with its children.
/// </summary>
internal abstract class TreeCategory<TC, TE> : ICountedCategory, IStringSequenceSerializable
    where TC : TreeCategory<TC, TE>
    where TE : TreeEntry<TE>
{
    protected TreeCategory(IReadOnlyList<string> types, Func<IReadOnlyList<string>, TE> entryFactory)
    {
        Types = types;
        RootEntry = entryFactory(types);
        RootEntry.IsParent = "1";
    }

    public abstract string CategoryId { get; }

    public IReadOnlyList<string> Types { get; }

    public TE RootEntry { get; }

    /// <summary>
    /// The second value of the counts line; "1" in every image seen.
    /// </summary>
    public string Unknown { get; set; } = "1";

    /// <summary>
    /// Entries below the root, at every depth.
    /// </summary>
    public int EntriesCount => RootEntry.DescendantsCount;

    public void Initialize(IEnumerator<string> lines)
    {
        RootEntry.Initialize(lines);
    }

    public IEnumerable<string> Serialize()
    {
        yield return CategoryId;
        yield return EntriesCount.ToString(CultureInfo.InvariantCulture) + "\t" + Unknown;
        yield return string.Join("\t", Types);
        foreach (var line in RootEntry.Serialize())
        {
            yield return line;
        }
    }
}
