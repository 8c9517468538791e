using System;
using System.Collections.Generic;
using System.Linq;

namespace EWFLib.L01.Sections.Categories;

/// <summary>
/// The child entries of a tree entry, in the order they are stored.
/// </summary>
internal class TreeEntryList<T>
{
    private readonly List<T> __Entries = new();

    public IReadOnlyList<T> All => __Entries;

    public int Size => __Entries.Count;

    public T? FindBy(Func<T, bool> predicate)
    {
        return __Entries.FirstOrDefault(predicate);
    }

    public void Add(T entry)
    {
        __Entries.Add(entry);
    }

    public void Remove(T entry)
    {
        __Entries.Remove(entry);
    }

    /// <summary>
    /// Gives back the room kept for entries not added yet.
    /// </summary>
    public void OptimizeEntries()
    {
        __Entries.TrimExcess();
    }
}
