namespace NetFSTools
{
    /// <summary>
    /// Stand-in join until src/IFileSystemExtensions.cs (which reaches into every file system)
    /// comes into the build: PartitionBitmapSpace needs ClusterSpaceStartSector, and for NTFS
    /// clusters start at sector 0. Delete this file when that one is built (CS0101 names it).
    /// </summary>
    public static class IFileSystemExtensions
    {
        public static long ClusterSpaceStartSector(this IFileSystem fs)
        {
            return 0;
        }
    }
}
