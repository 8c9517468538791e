using System;
using System.Collections.Generic;
using System.Globalization;

namespace EWFLib.L01.Sections.Categories;

/// <summary>
/// A row of a tree category with its child rows. Stored as the line "firstLineUnknown\tchildCount",
/// the line of values, then each child in turn.
/// </summary>
internal abstract class TreeEntry<T> : MapBackedObject where T : TreeEntry<T>
{
    private readonly Func<IReadOnlyList<string>, T> __Factory;

    protected TreeEntry(IReadOnlyList<string> types, Func<IReadOnlyList<string>, T> factory)
        : base(types)
    {
        __Factory = factory;
    }

    /// <summary>
    /// Value written first on the line before the values of each row.
    /// </summary>
    protected abstract string FirstLineUnknown { get; }

    public TreeEntryList<T> Entries { get; } = new();

    /// <summary>
    /// The "p" value: "1" for an entry that holds other entries, such as a directory.
    /// </summary>
    public string IsParent
    {
        get => GetString("p", "");
        set => SetString("p", value);
    }

    /// <summary>
    /// Number of entries below this one, at every depth.
    /// </summary>
    public int DescendantsCount
    {
        get
        {
            var count = 0;
            foreach (var entry in Entries.All)
            {
                count += 1 + entry.DescendantsCount;
            }

            return count;
        }
    }

    public override void Initialize(IEnumerator<string> lines)
    {
        lines.MoveNext();
        var childCount = int.Parse(lines.Current.Split('\t')[1], CultureInfo.InvariantCulture);
        lines.MoveNext();
        SetValues(lines.Current);
        for (var i = 0; i < childCount; i++)
        {
            var child = __Factory(__Types);
            child.Initialize(lines);
            Entries.Add(child);
        }
    }

    public IEnumerable<string> Serialize()
    {
        yield return FirstLineUnknown + "\t" + Entries.Size.ToString(CultureInfo.InvariantCulture);
        yield return GetValues();
        foreach (var entry in Entries.All)
        {
            foreach (var line in entry.Serialize())
            {
                yield return line;
            }
        }
    }
}
