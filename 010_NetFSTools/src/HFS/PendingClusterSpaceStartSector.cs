namespace NetFSTools;

/// <summary>
/// Stands in for IFileSystemExtensions.ClusterSpaceStartSector (PartitionBitmapSpace calls it) while
/// IFileSystemExtensions.cs waits on the other file systems; with HFS built, its HFS rule is the one
/// that applies. Delete this file when IFileSystemExtensions.cs comes into the build.
/// </summary>
public static class PendingClusterSpaceStartSector
{
    public static long ClusterSpaceStartSector(this IFileSystem fs)
    {
        if (fs is HFS.HfsFileSystem hfss)
            return (long)hfss.FirstClusterSector;
        return 0;
    }
}
