using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Common;
using NetFSTools.NTFS;
using NetFSTools.Space;

namespace NetFSTools.FAT
{
  /// <summary>
  /// Geometry of a FAT volume read from its boot sector. Sectors count from the start of the
  /// partition; FATEntrySize is in bits (12, 16 or 32).
  /// </summary>
  public class FATSystemData
  {
    public FATType FATType;
    public uint FATEntrySize;
    public ushort BytesPerSector;
    public uint BytesPerCluster;
    public uint ReservedSectorsCount;
    /// <summary>
    /// FAT32: the first cluster of the root directory. FAT12/16: the first sector of the fixed
    /// root directory, which ends at StartDataSector.
    /// </summary>
    public ulong RootClusterNumber;
    public uint StartDataSector;
    /// <summary>
    /// One past the highest data cluster: chain values at or above it end the chain.
    /// </summary>
    public uint MaxClusterNumber;
  }

  /// <summary>
  /// FAT12/16/32 volume on the sectors [startSector, startSector + sectorCount) of a space.
  /// </summary>
  public class FATFileSystem : IFileSystemWithBitmap
  {
    private IClusterSpace __Space;
    private readonly FATDirectory __RootDirectory;
    private readonly FATBitmap __Bitmap;
    private readonly string __PartitionLabel;
    private readonly string __FSVersion;

    public FATFileSystem(IClusterSpace space, ulong startSector, ulong sectorCount)
    {
      if (space == null)
        throw new ArgumentNullException("FATFileSystem.IClusterSpace space is null");
      __Space = new BoundedClusterSpace(space, startSector, sectorCount);
      StartSector = startSector;
      SectorCount = sectorCount;

      Segment bootSector = new Segment(512);
      __Space.ReadClusters(0, 1, bootSector);
      FATBootSector fatBootSector = FATBootSector.CreateFATBootSector(bootSector)
        ?? throw new Exception(Str.Get("FATException_InvalidBootSector"));
      FATStruc.Sfat16BootSector bootSector16 = (FATStruc.Sfat16BootSector)Marshal.PtrToStructure(bootSector.Data, typeof(FATStruc.Sfat16BootSector));
      FATStruc.Sfat32BootSector bootSector32 = (FATStruc.Sfat32BootSector)Marshal.PtrToStructure(bootSector.Data, typeof(FATStruc.Sfat32BootSector));
      BIOS_PARAMETER_BLOCK bpb = bootSector16.bpb;

      SystemData = new FATSystemData();
      SystemData.FATType = fatBootSector.FATType;
      SystemData.FATEntrySize = SystemData.FATType == FATType.FAT12 ? 12u : SystemData.FATType == FATType.FAT16 ? 16u : 32u;
      SystemData.BytesPerSector = bpb.bytes_per_sector;
      SystemData.BytesPerCluster = (uint)bpb.bytes_per_sector * bpb.sectors_per_cluster;
      SystemData.ReservedSectorsCount = bpb.reserved_sectors;
      uint fatSize = bpb.sectors_per_fat != 0 ? bpb.sectors_per_fat : bootSector32.ebpb.fat_size_in_sectors;
      uint rootDirSectors = ((uint)bpb.root_entries * 32 + bpb.bytes_per_sector - 1) / bpb.bytes_per_sector;
      uint fatsEnd = bpb.reserved_sectors + bpb.fats * fatSize;
      SystemData.StartDataSector = fatsEnd + rootDirSectors;
      SystemData.RootClusterNumber = SystemData.FATType == FATType.FAT32 ? bootSector32.ebpb.root_cluster : fatsEnd;
      ulong totalSectors = bpb.sectors != 0 ? bpb.sectors : bpb.large_sectors;
      DataSpaceClusterCount = (totalSectors - SystemData.StartDataSector) / bpb.sectors_per_cluster;
      SystemData.MaxClusterNumber = (uint)DataSpaceClusterCount + 2;

      byte bootSignature = SystemData.FATType == FATType.FAT32 ? bootSector32.ebpb.boot_signature : bootSector16.ebpb.boot_signature;
      char[] label = SystemData.FATType == FATType.FAT32 ? bootSector32.ebpb.volume_label : bootSector16.ebpb.volume_label;
      __PartitionLabel = bootSignature == 0x29 ? new string(label).TrimEnd(' ', '\0') : "";
      __FSVersion = SystemData.FATType == FATType.FAT32 ? (bootSector32.ebpb.version >> 8) + "." + (bootSector32.ebpb.version & 0xFF) : "";

      DataSpace = new ClusterMultiplier(new BoundedClusterSpace(__Space, SystemData.StartDataSector, DataSpaceClusterCount * bpb.sectors_per_cluster),
        bpb.sectors_per_cluster);
      Encoding = Encoding.ASCII;
      DefaultEncoding = Encoding;
      __RootDirectory = new FATDirectory(this, new FATFileNameInfo(), (uint)SystemData.RootClusterNumber);
      __Bitmap = new FATBitmap(this);
      OccupiedSpace = new PartitionBitmapSpace(this);
    }

    public FATSystemData SystemData { get; }

    /// <summary>
    /// Data cluster N of the FAT is cluster N - 2 of DataSpace.
    /// </summary>
    public static ulong GetRealClusterNumber(uint clusterNumber) => clusterNumber - 2u;

    public ulong DataSpaceClusterCount { get; }

    public IFSDirectory RootDirectory => __RootDirectory;

    public IFSDirectory SystemDirectory => null;

    public IClusterSpace Space => __Space;

    public IClusterSpace DataSpace { get; }

    public ulong StartSector { get; }

    public ulong SectorCount { get; }

    public string FSTypeName => SystemData.FATType.ToString();

    public string PartitionLabel => __PartitionLabel;

    public string FSVersion => __FSVersion;

    public bool IsFSCaseSensitive => false;

    public bool HardLinksSupported => false;

    public IPartitionOccupiedSpace OccupiedSpace { get; }

    public IFileSystemBitmap Bitmap => __Bitmap;

    public ulong SectorsPerCluster => SystemData.BytesPerCluster / SystemData.BytesPerSector;

    public ulong FirstClusterSector => SystemData.StartDataSector;

    public Encoding Encoding { get; set; }

    public Encoding DefaultEncoding { get; }

    public bool Cached
    {
      get => __Space is CachedSpace;
      set
      {
        if (value && __Space is not CachedSpace)
          __Space = new CachedSpace(__Space, 7, 128u);
      }
    }

    public bool IsEncrypted => false;

    public bool IsUnlocked => true;

    public void Verify(VerifyLevel level)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// The root has no directory entry of its own (its descriptor holds no FileNameInfo); a ".."
    /// entry names it with cluster 0.
    /// </summary>
    public bool IsRootDirDescriptor(object descriptor)
    {
      return descriptor is not FATDescriptor fatDescriptor || fatDescriptor.FileNameInfo == null
        || (fatDescriptor.ClusterNumber == 0 && fatDescriptor.FileNameInfo.IsDirectory);
    }

    public bool IsDirectory(object descriptor)
    {
      return IsRootDirDescriptor(descriptor) || ((FATDescriptor)descriptor).FileNameInfo.IsDirectory;
    }

    public IFsFile FileForDescriptor(object descriptor)
    {
      if (IsRootDirDescriptor(descriptor))
        return __RootDirectory;
      FATDescriptor fatDescriptor = (FATDescriptor)descriptor;
      return new FATFile(this, fatDescriptor.FileNameInfo, fatDescriptor.ClusterNumber);
    }

    public IFSDirectory DirectoryForDescriptor(object descriptor)
    {
      if (IsRootDirDescriptor(descriptor))
        return __RootDirectory;
      FATDescriptor fatDescriptor = (FATDescriptor)descriptor;
      return new FATDirectory(this, fatDescriptor.FileNameInfo, fatDescriptor.ClusterNumber);
    }

    public IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory directory)
    {
      if (directory == null)
        throw new ArgumentNullException();
      return directory.EnumDirContents(this);
    }
  }
}
