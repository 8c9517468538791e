namespace NetFSTools;

/// <summary>
/// Stands in for IFileSystemExtensions.ClusterSpaceStartSector (PartitionBitmapSpace calls it) while
/// IFileSystemExtensions.cs waits on the other file systems; with only Ext built, its Ext rule is the
/// one that applies. Delete this file when IFileSystemExtensions.cs comes into the build.
/// </summary>
public static class PendingClusterSpaceStartSector
{
    public static long ClusterSpaceStartSector(this IFileSystem fs)
    {
        if (fs is Ext.ExtFileSystem exts && exts.SectorsPerCluster == 2 && !exts.SpaceForBootRecordDataSkipped)
            return 2;
        return 0;
    }
}
