/*
 * Numeric codes that tell a file entry from a directory entry in L01 file entries.
 */
namespace EWFLib.L01.Sections.Categories.FileEntries
{
    internal enum FilesCategoryEntryType
    {
        File = 0,
        Directory = 1
    }
}
