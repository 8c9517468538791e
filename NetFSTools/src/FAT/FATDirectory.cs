/*
 * Lists a FAT directory's entries by parsing them one after another from the directory's cluster
 * space, lazily as the caller iterates. A FAT12/16 root directory is read through a chain built
 * from the root cluster number. Any other directory is read through its own object space.
 */
using System;
using System.Collections.Generic;

using Common;

using NetFSTools.Space;

namespace NetFSTools.FAT
{
  public class FATDirectory : FATFile, IFSDirectory
  {
    public FATDirectory(FATFileSystem fileSystem, FATFileNameInfo fileNameInfo, uint firstCluster) :
        base(fileSystem, fileNameInfo, firstCluster)
    { }

    #region IFSDirectory Members
    /// <summary>
    /// Because this is an iterator, the null check and all reading run at the first MoveNext, not
    /// at the call.
    /// </summary>
    public IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem fileSystem, bool fast = false)
    {
      if (fileSystem == null)
        throw new ArgumentNullException($"FATDirectory.EnumDirContents {fileSystem}");
      // I Если создаём объекта фс заново (под FAT12, FAT16)
      fileSystem = fileSystem.TryGetRealFileSystem();

      IClusterSpace space;
      if (fileSystem.IsRootDirDescriptor(Descriptor) && ((FATFileSystem)fileSystem).SystemData.FATType != FATType.FAT32)
        space = new FATClusterSpace(fileSystem.Space, new FATChain(fileSystem as FATFileSystem, (uint)((FATFileSystem)fileSystem).SystemData.RootClusterNumber));
      // II
      else
      {
        // Select directory file stream
        Initialize();
        space = ObjectSpace;
      }
      // Iterate through all directory entries
      ulong currentOffset = 0;
      do
      {
        FATDescriptor descriptor = (FATDescriptor)Descriptor;

        bool parentDirectoryIsDeleted = descriptor.FileNameInfo != null && descriptor.FileNameInfo.IsDeleted;
        FATFileNameInfo fileNameInfo = null;
        try
        {
          fileNameInfo = new FATFileNameInfo(FirstCluster, space, currentOffset, parentDirectoryIsDeleted);
          // An entry whose name starts with a zero character ends the listing.
          if (fileNameInfo.FileName[0] == 0)
          {
            break;
          }
          currentOffset += fileNameInfo.UsedOffset;
          if (fileNameInfo.FATAttributes == FATFileAttibutes.VolumeID)
          {
            // In a do-while, continue goes to the loop condition, so the volume label is skipped
            // after the offset has already advanced.
            continue;
          }
        }
        catch (FATParseDirectoryInfoException)
        {
          // Thrown for the first entry of a deleted parent. It is skipped by the directory's own
          // UsedOffset only when that directory's entry sits at offset 0; otherwise the exception
          // propagates, and nothing is yielded for it.
          if (descriptor.FileNameInfo != null && descriptor.FileNameInfo.UsedOffset > 0 && descriptor.DirectoryEntryOffset == 0)
          {
            currentOffset += descriptor.FileNameInfo.UsedOffset;
          }
          else
          {
            throw;
          }
        }

        if (fileNameInfo != null)
        {
          yield return fileNameInfo;
        }

      } while (currentOffset / space.ClusterSize < space.ClusterCount);
    }
    #endregion IFSDirectory Members
  }
}
