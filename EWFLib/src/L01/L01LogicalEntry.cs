/*
 * Base for logical entries, holding the file entry record that subclasses read and update.
 */
using EWFLib.L01.Sections.Categories.FileEntries;

namespace EWFLib.L01;

internal abstract class L01LogicalEntry
{
    private readonly FilesCategoryEntry __Entry;

    public L01LogicalEntry(FilesCategoryEntry entry)
    {
        __Entry = entry;
    }
    
    public FilesCategoryEntry Entry => __Entry;
}
