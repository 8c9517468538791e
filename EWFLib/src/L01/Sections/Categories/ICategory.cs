using System.Collections.Generic;

namespace EWFLib.L01.Sections.Categories;

/// <summary>
/// One category of the ltree data: its id line, its type names and its rows.
/// </summary>
internal interface ICategory
{
    string CategoryId { get; }

    /// <summary>
    /// Reads the rows that follow the type names; the enumerator is left on the last line read.
    /// </summary>
    void Initialize(IEnumerator<string> lines);
}
