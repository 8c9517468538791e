/*
 * Gives access to a logical image tree and closes out its data source. GetRootDirectory wraps the
 * tree's root entry together with the shared data source and tree. Dispose records the data source
 * size as the tree's total bytes, then pads the data with zeros to a whole sector multiple.
 */
using Common;
using Common.Logical;
using EWFLib.L01.Sections;

namespace EWFLib.L01;

public class L01LogicalFacade : IDisposable
{
    private readonly int __BytesPerSectorInVolumeSection;
    private readonly IDataSource __DataSource;
    private readonly EWFLtreeSection __LTree;

    internal L01LogicalFacade(int bytesPerSectorInVolumeSection, IDataSource dataSource, EWFLtreeSection lTree)
    {
        __BytesPerSectorInVolumeSection = bytesPerSectorInVolumeSection;
        __DataSource = dataSource;
        __LTree = lTree;
    }

    public ILogicalImagingTargetContainer GetRootDirectory()
    {
        return new L01LogicalImagingTargetContainer(
            __LTree.Data.FileEntries.RootEntry,
            __DataSource, __LTree);
    }

    public void Dispose()
    {
        __LTree.Data.Records.TotalBytes = (long)__DataSource.Size;
        // With 512-byte sectors, size 1000 gives padding 24. Size 1024 gives 512, which equals the
        // sector size, so nothing is written.
        var padding = __BytesPerSectorInVolumeSection - (long)__DataSource.Size % __BytesPerSectorInVolumeSection;
        if (padding < __BytesPerSectorInVolumeSection)
        {
            Segment paddingBlock = new Segment((uint)padding);
            paddingBlock.FillZero();
            __DataSource.Write(paddingBlock.Data, (uint)padding, __DataSource.Size);
        }
    }
}
