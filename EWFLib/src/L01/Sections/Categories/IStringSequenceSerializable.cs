using System.Collections.Generic;

namespace EWFLib.L01.Sections.Categories;

/// <summary>
/// Allows serializing to a non-contiguous sequence of strings
/// </summary>
internal interface IStringSequenceSerializable
{
    /// <summary>
    /// Each string yielded is a separate item, and the items need not be contiguous when written.
    /// </summary>
    IEnumerable<string> Serialize();
}
