using Common;
using Common.Logical;
using EWFLib.Exceptions;
using EWFLib.L01.Sections;

namespace EWFLib.L01;

internal class L01LogicalImagingTargetContainer : L01LogicalEntry, ILogicalImagingTargetContainer
{
    protected readonly IDataSource __DataSource;
    protected readonly EWFLtreeSection __LTree;

    public L01LogicalImagingTargetContainer(Sections.Categories.FileEntries.FilesCategoryEntry entry, IDataSource dataSource, EWFLtreeSection ltree)
        : base(entry)
    {
        __DataSource = dataSource;
        __LTree = ltree;
    }

    public IDataSourceHashSaver CreateFile(string path, EntryInfo entryInfo)
    {
        return new L01LogicalFile(
            Entry.CreateChild(path, entryInfo),
            new SingleExtentDataSource(__DataSource));
    }

    public ILogicalImagingTargetContainer CreateOrOpenDirectory(string path, EntryInfo entryInfo)
    {
        return new L01LogicalImagingTargetContainer(
            __LTree.Data.FileEntries.CreateEntry(path, entryInfo),
            __DataSource,
            __LTree);
    }

    public void Dispose()
    {
        Entry.OptimizeEntryData();
    }

    public IDataSourceHashSaver OpenFile(string path)
    {
        var file = __LTree.Data.FileEntries.FindEntry(path);
        if (file == null)
        {
            throw new EWFException($"File {path} not found");
        }

        return new L01LogicalFile(file,
            new SingleExtentDataSource(__DataSource, file.BinaryExtents.FirstOrDefault(ext => ext.Size > 0)));
    }

    public void RemoveFile(IDataSourceHashSaver entry)
    {
        // Removes the entry from the root only, so entries in subdirectories are not found here.
        __LTree.Data.FileEntries.RootEntry.RemoveChild(((L01LogicalEntry)entry).Entry);
    }
}
