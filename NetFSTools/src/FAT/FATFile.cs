/*
 * Represents one file or directory on a FAT volume and builds the cluster space holding its data
 * on first use. Initialize maps a deleted non-directory file as a contiguous run sized from its
 * recorded file size; every other file follows the FAT chain. EnumDataStreams, GetUsedClusters and
 * FATDirectory call Initialize, and ObjectSpace stays null until it has run.
 */
using System;
using System.Collections.Generic;
using Common;
using NetFSTools.Space;

namespace NetFSTools.FAT
{
  /// <summary>
  /// FSFile class for FAT
  /// </summary>
  public class FATFile : IFsFile
  {
    private readonly FATFileNameInfo __FileNameInfo;
    private FATClusterSpace __ObjectSpace;
    private readonly FATFileSystem __FileSystem;

    public FATFile(FATFileSystem fileSystem, FATFileNameInfo fileNameInfo, uint firstCluster)
    {
      FirstCluster = firstCluster;
      __FileNameInfo = fileNameInfo ?? throw new ArgumentNullException($"FATFile.FATFileNameInfo {fileNameInfo}");
      __FileSystem = fileSystem ?? throw new ArgumentNullException($"FATFile.FATFileSystem {fileSystem}");
      __ObjectSpace = null;
    }

    #region IFSFile
    public IClusterSpace ObjectSpace
    {
      get { return __ObjectSpace; }
    }

    public uint FirstCluster { get; }

    private bool IsDeletedFile()
    {
      return __FileNameInfo.IsDeleted && !__FileNameInfo.IsDirectory;
    }

    protected void Initialize()
    {
      // The space is built only once; later calls reuse it.
      if (__ObjectSpace == null)
      {
        if (IsDeletedFile())
          __ObjectSpace = new FATClusterSpace(__FileSystem.DataSpace, __FileSystem, FirstCluster, __FileNameInfo.FileSize);
        else
          __ObjectSpace = new FATClusterSpace(__FileSystem.DataSpace, new FATChain(__FileSystem, FirstCluster));
      }
    }
    #endregion IFSFile

    #region IFSObject Members
    public object Descriptor => __FileNameInfo.Descriptor;

    public object Identifier => Descriptor;

    public string SymbolicLink => null;

    public IEnumerable<Common.ILinearSpace> EnumDataStreams(IClusterSpace space)
    {
      Initialize();
      // The linearizer limits the stream to the recorded file size; the space argument is not
      // used.
      ILinearSpace linearSpace = new ClusterLinearizer(__ObjectSpace, __FileNameInfo.FileSize);
      yield return linearSpace;
    }
    #endregion IFSObject Members

    #region IFSNamedObject Members
    public IEnumerable<IFileNameInfo> EnumFileNames()
    {
      yield return __FileNameInfo;
    }
    #endregion IFSNamedObject Members

    #region _MetadataFile_ Members
    public override bool Equals(object obj)
    {
      // Equality goes through the descriptors, so two files match when their FATDescriptor cluster
      // number and entry offset agree.
      return obj is FATFile file && file.Descriptor.Equals(Descriptor);
    }
    #endregion Metadata Members

    #region Стандартный себе файл
    public ExtentList GetUsedClusters(FSFileAbortToken abortHelper)
    {
      if (IsDeletedFile())
      {
        Initialize();
        return __ObjectSpace.ExtentList;
      }
      FATChain fatChain = new FATChain(__FileSystem, FirstCluster);
      // The chain is read with the caller's token; if it still comes back empty, the Chain getter
      // below reads it once more with a fresh token.
      fatChain.ReadClustersChain(abortHelper);
      // В случае аборта ошибки быть не должно, даже ошибки парсинга кластеров
      if (abortHelper.IsAborted)
        return new ExtentList();

      ExtentList extents = new ExtentList();
      ulong virtualNumber = 0;
      foreach (uint number in fatChain.Chain)
      {
        // Проверяем признак прерывания
        if (abortHelper.IsAborted)
        {
          return new ExtentList(); // Обнуляем
        }
        // Each FAT cluster number is shifted down by 2, so cluster 7 becomes 5; virtual numbers
        // count up from 0 in the set's enumeration order.
        extents.AddMapping(virtualNumber++, (ulong)(number - 2), 1);
      }
      return extents;
    }
    #endregion

    /// <summary>
    /// No FAT metadata is attributed to a file, so both metadata queries return empty lists.
    /// </summary>
    public ExtentList GetMetadataSectors(ulong startSector) => new ExtentList();

    public ExtentList GetMetadataClusters() => new ExtentList();
  }
}
