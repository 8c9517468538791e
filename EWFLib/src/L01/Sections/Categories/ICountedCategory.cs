namespace EWFLib.L01.Sections.Categories;

/// <summary>
/// A category of voluntary entries, whose id line is followed by "entries count\tunknown".
/// </summary>
internal interface ICountedCategory : ICategory
{
    string Unknown { get; set; }
}
