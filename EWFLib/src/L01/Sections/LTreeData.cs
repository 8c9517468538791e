/*
 * Holds the five ltree categories and turns them into the text lines of the ltree section and
 * back. Serialize writes the category count first, then each category followed by an empty line,
 * in the order records, permissions, sources, subjects, file entries. Parse must read them back in
 * that same order from one enumerator.
 */
using EWFLib.L01.Sections.Categories;
using EWFLib.L01.Sections.Categories.FileEntries;
using EWFLib.L01.Sections.Categories.Permissions;
using EWFLib.L01.Sections.Categories.Records;
using EWFLib.L01.Sections.Categories.Sources;
using EWFLib.L01.Sections.Categories.Subjects;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EWFLib.L01.Sections;

/// <summary>
/// Files are parsed lazily, after the other categories, from the same line enumerator.
/// </summary>
internal class LTreeData(
    int categoriesCount,
    RecordsCategory records,
    PermissionsCategory permissions,
    SourcesCategory sources,
    SubjectsCategory subjects,
    Lazy<FilesCategory> fileEntries)
{

    public const CharSet CHARSET = CharSet.Unicode;
    public const int SIZE = 4;
    
    /// <summary>
    /// A default instance writes this count; Parse keeps whatever count the text holds and does not
    /// compare it with this.
    /// </summary>
    public const int CATEGORY_COUNT = 5;
    public const int LINE_SIZE = 4096;
    public int CategoriesCount { get; } = categoriesCount;
    public RecordsCategory Records { get; } = records;
    public PermissionsCategory Permissions { get; } = permissions;
    public SourcesCategory Sources { get; } = sources;
    public SubjectsCategory Subjects { get; } = subjects;
    /// <summary>
    /// The first read of this property runs the lazy factory, which for parsed data is when the
    /// file entries are actually parsed; later reads get the same instance.
    /// </summary>
    public FilesCategory FileEntries => __FileEntries.Value;
    private Lazy<FilesCategory> __FileEntries { get; } = fileEntries;

    /// <summary>
    /// Builds empty categories; the file entries category is only created on first access.
    /// </summary>
    public LTreeData() : this(CATEGORY_COUNT, RecordsCategory.Create(), PermissionsCategory.Create(), 
        SourcesCategory.Create(), SubjectsCategory.Create(), new(() => FilesCategory.Create()))
    {
        
    }

    public IEnumerable<string> Serialize()
    {
        yield return CategoriesCount.ToString();
        foreach (var line in Records.Serialize())
        {
            yield return line;
        }

        // An empty line closes each category, and the parser relies on it.
        yield return string.Empty;
        foreach (var line in Permissions.Serialize())
        {
            yield return line;
        }

        yield return string.Empty;
        foreach (var line in Sources.Serialize())
        {
            yield return line;
        }

        yield return string.Empty;
        foreach (var line in Subjects.Serialize())
        {
            yield return line;
        }

        yield return string.Empty;
        // Reading FileEntries here forces the file entries to be parsed if that has not happened
        // yet.
        foreach (var line in FileEntries.Serialize())
        {
            yield return line;
        }

        yield return string.Empty;
    }

    public static LTreeData Parse(IEnumerator<string> lines)
    {
        // MoveNext results are never checked, so a truncated tree shows up as a parse failure.
        lines.MoveNext();
        // The first line must be the category count; a non-numeric line makes int.Parse throw a
        // FormatException.
        var categoriesCount = int.Parse(lines.Current);
        lines.MoveNext();
        // Only records is passed voluntary: false; the other four categories pass true.
        var records = CategoryParser.Parse(lines, "rec", voluntary: false, 
            categoryLines => new RecordsCategory(categoryLines));
        // Each MoveNext between the parser calls advances the shared enumerator once before the
        // next category is read, so reordering these steps would misread every category after the
        // change.
        lines.MoveNext();
        var permissions = CategoryParser.Parse(lines, "perm", voluntary: true, 
            constructor: categoryLines => new PermissionsCategory(categoryLines));
        lines.MoveNext();
        var sources = CategoryParser.Parse(lines, "srce", voluntary: true,
            categoryLines => new SourcesCategory(categoryLines));
        lines.MoveNext();
        var subjects = CategoryParser.Parse(lines, "sub", true,
            categoryLines => new SubjectsCategory(categoryLines));
        lines.MoveNext();
        // Reads from the shared enumerator only when first accessed; the enumerator must stay
        // valid until then.
        Lazy<FilesCategory> fileEntries = new(() => CategoryParser.Parse(lines, "entry", voluntary: true,
            categoryLines => new FilesCategory(categoryLines)));
        // The returned object keeps the enumerator alive through the lazy factory until
        // FileEntries is first read.
        return new LTreeData(categoriesCount, records, permissions, sources, subjects, fileEntries);
    }
}
