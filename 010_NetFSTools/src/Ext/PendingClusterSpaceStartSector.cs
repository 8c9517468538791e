namespace NetFSTools;

/// <summary>
/// Stands in for IFileSystemExtensions.ClusterSpaceStartSector (PartitionBitmapSpace calls it) while
/// IFileSystemExtensions.cs waits on the other file systems; it keeps the rules of the file systems built
/// (Ext, HFS). Delete this file when IFileSystemExtensions.cs comes into the build.
/// </summary>
public static class PendingClusterSpaceStartSector
{
    public static long ClusterSpaceStartSector(this IFileSystem fs)
    {
        if (fs is Ext.ExtFileSystem exts && exts.SectorsPerCluster == 2 && !exts.SpaceForBootRecordDataSkipped)
            return 2;
        if (fs is HFS.HfsFileSystem hfss)
            return (long)hfss.FirstClusterSector;
        return 0;
    }
}
