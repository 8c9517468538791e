/*
 * Locates a directory entry on a FAT volume and keeps a back-reference to its parsed entry.
 */
namespace NetFSTools.FAT
{
  public struct FATDescriptor
  {
    public uint ParentDirectoryClusterNumber;
    public uint DirectoryEntryOffset;
    public uint ClusterNumber;
    public FATFileNameInfo FileNameInfo;

    /// <summary>
    /// Equal when the cluster number and entry offset match; the parent cluster and FileNameInfo
    /// are ignored.
    /// </summary>
    public override bool Equals(object obj)
    {
      FATDescriptor fd;
      if (obj is FATDescriptor)
        fd = (FATDescriptor)obj;
      else return false;

      if (fd.ClusterNumber == ClusterNumber && fd.DirectoryEntryOffset == DirectoryEntryOffset)
        return true;
      return false;
    }
  }
}
