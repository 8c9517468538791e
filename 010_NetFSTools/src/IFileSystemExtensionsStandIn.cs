using NetFSTools.exFAT;
using NetFSTools.Ext;
using NetFSTools.FAT;
using NetFSTools.HFS;
using NetFSTools.LVM;
using NetFSTools.XFS.FileSystem;

namespace NetFSTools
{
  /// <summary>
  /// Stand-in for the two members of IFileSystemExtensions that the built file systems (and
  /// PartitionBitmapSpace) call, while IFileSystemExtensions.cs stays out of the build until every
  /// file system it names compiles. Same bodies, reduced to the file systems built. Delete this file when IFileSystemExtensions.cs comes in.
  /// </summary>
  public static class IFileSystemExtensionsStandIn
  {
    public static long ClusterSpaceStartSector(this IFileSystem fs)
    {
      if (fs is FATFileSystem fats)
        return (long)fats.FirstClusterSector;
      if (fs is ExtFileSystem exts && exts.SectorsPerCluster == 2 && !exts.SpaceForBootRecordDataSkipped)
        return 2;
      if (fs is HfsFileSystem hfss)
        return (long)hfss.FirstClusterSector;
      if (fs is exFATFileSystem exfs)
        return (long)exfs.FirstClusterSector;
      if (fs is XFSFileSystem xfss)
        return (long)xfss.FirstClusterSector;
      return 0;
    }

    public static IFileSystem TryGetRealFileSystem(this IFileSystem fileSystem)
    {
      FileSystemInLogicalVolume containerFileSystem = fileSystem as FileSystemInLogicalVolume;
      if (containerFileSystem != null)
      {
        return containerFileSystem.FileSystem;
      }
      return fileSystem;
    }
  }
}
