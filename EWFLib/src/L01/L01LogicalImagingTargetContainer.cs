/*
 * Creates, opens and removes file and directory entries in the ltree of an L01 logical image, and
 * hands out file objects whose contents go into one shared data source. Each directory made here
 * shares that data source and ltree section with the container that made it. Each file gets a
 * SingleExtentDataSource over the shared source. Disposing a container calls OptimizeEntryData on
 * its own entry only.
 */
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

    /// <summary>
    /// The new file's data begins wherever the shared source ends at this moment, since its data
    /// source is built without an extent.
    /// </summary>
    public IDataSourceHashSaver CreateFile(string path, EntryInfo entryInfo)
    {
        return new L01LogicalFile(
            __LTree.Data.FileEntries.CreateEntry(path, entryInfo),
            new SingleExtentDataSource(__DataSource));
    }

    /// <summary>
    /// The child container shares this container's data source and ltree section.
    /// </summary>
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
        // A missing path throws instead of creating an entry.
        if (file == null)
        {
            throw new EWFException($"File {path} not found");
        }

        // Only the first extent with a nonzero size is read and written through; the entry's other
        // extents are not used by the returned file.
        return new L01LogicalFile(file,
            new SingleExtentDataSource(__DataSource, file.BinaryExtents.FirstOrDefault(ext => ext.Size > 0)));
    }

    public void RemoveFile(IDataSourceHashSaver entry)
    {
        // Removes the entry from the directory that holds it, at any depth below the root.
        var file = ((L01LogicalEntry)entry).Entry;
        __LTree.Data.FileEntries.RootEntry.Collect("").FirstOrDefault(it => it.Item2.Entries.All.Contains(file)).Item2?.RemoveChild(file);
        // A write of no bytes marks the image changed, so that closing it writes the ltree again.
        __DataSource.Write(IntPtr.Zero, 0, __DataSource.Size);
    }
}
