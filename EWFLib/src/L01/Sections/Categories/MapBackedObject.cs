using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EWFLib.L01.Sections.Categories.FileEntries;

namespace EWFLib.L01.Sections.Categories;

/// <summary>
/// Values of one ltree row kept as text under their type names; __Types gives the column order.
/// Values read from an image are kept as they are, so an unchanged row is written back byte for
/// byte.
/// </summary>
internal abstract class MapBackedObject
{
    protected readonly IReadOnlyList<string> __Types;
    protected readonly Dictionary<string, string> __Data = new();

    protected MapBackedObject(IReadOnlyList<string> types)
    {
        __Types = types;
    }

    /// <summary>
    /// Reads this object's rows from the lines; the enumerator is left on the last line read.
    /// </summary>
    public abstract void Initialize(IEnumerator<string> lines);

    /// <summary>
    /// Maps the tab-separated values of a row to the types by position.
    /// </summary>
    protected void SetValues(string line)
    {
        var tokens = line.Split('\t');
        for (var i = 0; i < tokens.Length && i < __Types.Count; i++)
        {
            __Data[__Types[i]] = tokens[i];
        }
    }

    /// <summary>
    /// The row of values in type order, with an empty string for any unset type.
    /// </summary>
    protected string GetValues()
    {
        return string.Join("\t", __Types.Select(t => __Data.TryGetValue(t, out string? value) ? value : ""));
    }

    protected string GetString(string type, string defaultValue)
    {
        return __Data.TryGetValue(type, out var value) ? value : defaultValue;
    }

    protected void SetString(string type, string value)
    {
        __Data[type] = value;
    }

    /// <summary>
    /// Null when the value is absent or empty.
    /// </summary>
    protected long? GetLong(string type)
    {
        return __Data.TryGetValue(type, out var value) && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number
            : null;
    }

    protected void SetLong(string type, long? value)
    {
        __Data[type] = value?.ToString(CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Extents are stored as "count offset size offset size ..." in hexadecimal, e.g. "1 15 1000"
    /// is one extent of 0x1000 bytes at 0x15; no extent is "0".
    /// </summary>
    protected IReadOnlyList<BinaryExtent> GetExtents(string type)
    {
        var tokens = GetString(type, "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var result = new List<BinaryExtent>();
        if (tokens.Length == 0)
        {
            return result;
        }

        var count = long.Parse(tokens[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        for (var i = 0; i < count; i++)
        {
            result.Add(new BinaryExtent(
                long.Parse(tokens[1 + 2 * i], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                long.Parse(tokens[2 + 2 * i], NumberStyles.HexNumber, CultureInfo.InvariantCulture)));
        }

        return result;
    }

    protected void SetExtents(string type, IReadOnlyList<BinaryExtent> extents)
    {
        var tokens = new List<string> { extents.Count.ToString("x", CultureInfo.InvariantCulture) };
        foreach (var extent in extents)
        {
            tokens.Add(extent.Offset.ToString("x", CultureInfo.InvariantCulture));
            tokens.Add(extent.Size.ToString("x", CultureInfo.InvariantCulture));
        }

        SetString(type, string.Join(" ", tokens));
    }
}
