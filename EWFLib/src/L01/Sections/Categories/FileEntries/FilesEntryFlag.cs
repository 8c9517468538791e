/*
 * Each value is a distinct single bit, so flags on an L01 file entry can be combined.
 */
namespace EWFLib.L01.Sections.Categories.FileEntries
{
    internal enum FilesEntryFlag
    {
        Archive = 0x08,
        File = 0x400000,
        Unknown1 = 0x1000000,
        Unknown2 = 0x2000000,
        Sparse = 0x4000000
    }
}
