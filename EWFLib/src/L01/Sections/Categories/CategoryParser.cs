using System;
using System.Collections.Generic;
using System.IO;

namespace EWFLib.L01.Sections.Categories;

/// <summary>
/// The parser of ICategory (net48 allows no static members in an interface).
/// </summary>
internal static class CategoryParser
{
    /// <summary>
    /// Reads a category: its id line, for a category of voluntary entries the "count\tunknown" line,
    /// the type names and the rows. Blank lines before the id (those closing the previous category)
    /// and an enumerator not yet started are skipped. The enumerator is left on the category's last
    /// line.
    /// </summary>
    public static T Parse<T>(IEnumerator<string> lines, string categoryId, bool voluntary,
        Func<IReadOnlyList<string>, T> constructor) where T : ICategory
    {
        while (string.IsNullOrEmpty(lines.Current))
        {
            NextLine(lines, categoryId);
        }

        if (lines.Current != categoryId)
        {
            throw new InvalidDataException($"ltree: category {categoryId} expected, found {lines.Current}");
        }

        string[]? counts = voluntary ? NextLine(lines, categoryId).Split('\t') : null;
        var category = constructor(NextLine(lines, categoryId).Split('\t'));
        if (counts != null && category is ICountedCategory counted)
        {
            counted.Unknown = counts.Length > 1 ? counts[1] : "";
        }

        category.Initialize(lines);
        return category;
    }

    private static string NextLine(IEnumerator<string> lines, string categoryId)
    {
        if (!lines.MoveNext())
        {
            throw new InvalidDataException($"ltree: category {categoryId} ends early");
        }

        return lines.Current;
    }
}
