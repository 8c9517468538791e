/*
 * Opens a BTRFS partition for reading by building layers of address translation, then walking its
 * trees in a fixed order. The constructor reads the superblock and wraps the raw space so that one
 * cluster is one BTRFS sector. It seeds MappingTree from the superblock's system chunk array,
 * reads the chunk tree to complete that map, then loads the root tree, checksum tree and default
 * subvolume root before it builds the root directory. Each step reads blocks by logical address
 * through ExtentTree, so it depends on the mapping built before it.
 */
using Common;
using NetFSTools.BTRFS.DataStructures;
using NetFSTools.BTRFS.Tree;
using NetFSTools.Space;

namespace NetFSTools.BTRFS
{
  public class BTRFSFileSystem : IFileSystemWithBitmap
  {
    public string FSTypeName { get; } = "BTRFS";
    private readonly BTRFSDirectory __RootDirectory;
    public IFSDirectory RootDirectory => __RootDirectory;

    public IFSDirectory? SystemDirectory => null;
    public IClusterSpace Space { get; }
    public ulong StartSector { get; }
    public ulong SectorCount { get; }
    public string PartitionLabel { get; }

    internal readonly BTRFSSuperblock Superblock;
    internal readonly MappingTree    MappingTree;
    internal readonly CacheTree      ExtentTree;
    private readonly ChunkTree       __ChunkRoot;
    private readonly TreeRoot        __TreeRoot;
    private readonly BTRFSRoot       __CsumRoot;
    internal readonly BTRFSRoot      DefaultRoot;

    public string FSVersion => throw new NotSupportedException();

    public bool IsFSCaseSensitive => true;

    public bool HardLinksSupported => false;

    public IPartitionOccupiedSpace OccupiedSpace { get; }

    public ulong SectorsPerCluster { get; }

    public ulong FirstClusterSector => 0;

    public System.Text.Encoding Encoding { get => System.Text.Encoding.UTF8; set { } }

    public System.Text.Encoding DefaultEncoding => System.Text.Encoding.UTF8;

    public bool Cached { get => false; set { } }

    public bool IsEncrypted => false;
    public bool IsUnlocked => true;

    /// <summary>
    /// Each access builds a new bitmap from the current chunk list; Bitmap and MetadataBitmap
    /// differ only in the last flag they pass.
    /// </summary>
    public IFileSystemBitmap Bitmap => new BTRFSBitmap(SectorsPerCluster, SectorCount, MappingTree.GetChunks(), false);

    public IFileSystemBitmap MetadataBitmap => new BTRFSBitmap(SectorsPerCluster, SectorCount, MappingTree.GetChunks(), true);

    public IClusterSpace DataSpace => Space;

    /// <summary>
    /// Holds every root that ReadRoot has loaded, matched by ObjectId, so each root block is read
    /// once.
    /// </summary>
    private readonly HashSet<BTRFSRoot> __SubVolumeTree = new HashSet<BTRFSRoot>();

    public BTRFSFileSystem(IClusterSpace space, ulong startSector, ulong sectorCount)
    {
      StartSector = startSector;
      SectorCount = sectorCount;

      Segment superblock = new Segment(BTRFSConstants.BTRFS_SUPERBLOCK_SIZE_IN_BYTES);
      // The superblock offset is added to StartSector in units of the given space, and the
      // superblock's byte size divided by that space's cluster size gives the number of clusters
      // to read.
      space.ReadClusters(StartSector + BTRFSConstants.BTRFS_SUPERBLOCK_OFFSET, BTRFSConstants.BTRFS_SUPERBLOCK_SIZE_IN_BYTES / space.ClusterSize, superblock);
      Superblock = BTRFSSuperblock.Create(superblock) ?? throw new PartitionException("Invalid BTRFS superblock");

      // This is the BTRFS sector size over the underlying cluster size; for example, 4096-byte
      // sectors over 512-byte clusters give 8.
      SectorsPerCluster = Superblock.SectorSize / space.ClusterSize;

      // Reads are first bounded to this partition, then SectorsPerCluster clusters are grouped
      // into one BTRFS sector, then cached; from here on, one cluster of Space is one BTRFS
      // sector.
      Space = new BoundedClusterSpace(space, StartSector, sectorCount);
      Space = new ClusterMultiplier(Space, (uint)SectorsPerCluster);
      Space = new CachedSpace(Space, 7, 128);

      PartitionLabel = Superblock.Label;

      Segment sysChunkArray = new Segment(Superblock.SysChunkArraySize);
      sysChunkArray.FillFrom(Superblock.SysChunkArray, (int)Superblock.SysChunkArraySize);
      // The system chunk array maps just enough logical space to read the chunk tree itself.
      MappingTree = new MappingTree(sysChunkArray, Space);
      ExtentTree = new CacheTree(Superblock.NodeSize, MappingTree);

      __ChunkRoot = new ChunkTree(ReadRoot(BTRFSConstants.BTRFS_CHUNK_TREE_OBJECTID));

      // Adds every chunk item to MappingTree. This must run before the root tree is read, because
      // tree blocks may lie in chunks that are not in the system chunk array.
      __ChunkRoot.ReadChunkTree(MappingTree);

      // ReadRoot's default branch searches __TreeRoot, so the root tree must be set before the
      // checksum and default roots are read.
      __TreeRoot = new TreeRoot(ReadRoot(BTRFSConstants.BTRFS_ROOT_TREE_OBJECTID));
      __CsumRoot = ReadRoot(BTRFSConstants.BTRFS_CSUM_TREE_OBJECTID);

      DefaultRoot = ReadDefaultRoot();

      __RootDirectory = BTRFSDirectory.CreateRootDirectory(this);
      OccupiedSpace = new PartitionBitmapSpace(this);
    }

    public IFSDirectory DirectoryForDescriptor(object descriptor)
    {
      if (!(descriptor is BTRFSFileNameInfo fNameInfo))
      {
        throw new ArgumentException("Invalid descriptor");
      }

      if (IsRootDirDescriptor(fNameInfo))
      {
        return RootDirectory;
      }
      else
      {
        return BTRFSDirectory.CreateDirectory(fNameInfo, this);
      }
    }

    public IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory directory)
    {
      return directory.EnumDirContents(this, false);
    }

    public IFsFile FileForDescriptor(object descriptor)
    {
      if (!(descriptor is BTRFSFileNameInfo fNameInfo))
      {
        throw new ArgumentException("Invalid descriptor");
      }
      return BTRFSFile.Create(fNameInfo, this);
    }

    public bool IsDirectory(object descriptor)
    {
      if (!(descriptor is BTRFSFileNameInfo fNameInfo))
      {
        throw new ArgumentException("Invalid descriptor");
      }

      return fNameInfo.IsDirectory;
    }
    
    public bool IsRootDirDescriptor(object descriptor)
    {
      if (!(descriptor is BTRFSFileNameInfo fNameInfo))
      {
        throw new ArgumentException("Invalid descriptor");
      }

      // This is true only when both the descriptor and the file name match the root directory's.
      return __RootDirectory.FileNameInfo.BTRFSDescriptor.Equals(fNameInfo.BTRFSDescriptor) && __RootDirectory.FileNameInfo.FileName == fNameInfo.FileName;
    }

    public void Verify(VerifyLevel level)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Returns the cached root with this id if there is one. Otherwise the root tree and chunk tree
    /// are found through superblock pointers, with key offset 0 and root dir id 0. Any other id is
    /// searched as a root item, whose key and fields replace those defaults, and a missing one
    /// throws PartitionException. The block is read with caching on, and the root is stored.
    /// </summary>
    internal BTRFSRoot ReadRoot(ulong rootId)
    {
      BTRFSRoot? rootSubVolume = __SubVolumeTree.FirstOrDefault(r => r.ObjectId == rootId);
      if (rootSubVolume != null)
      {
        return rootSubVolume;
      }

      BTRFSKey key = new BTRFSKey(rootId, BTRFSConstants.BTRFS_ROOT_ITEM_KEY, 0);
      ulong rootDirId = 0;
      ulong rootBytenr = 0;

      switch (rootId)
      {
        case BTRFSConstants.BTRFS_ROOT_TREE_OBJECTID:
          rootBytenr = Superblock.Root;
          break;
        case BTRFSConstants.BTRFS_CHUNK_TREE_OBJECTID:
          rootBytenr = Superblock.ChunkRoot;
          break;
        default:
        {
          (BTRFSKey, BTRFSRootItem)? searchResult = __TreeRoot.SearchRootItem(rootId);
          if (!searchResult.HasValue)
          {
            throw new PartitionException("Cannot read root " + rootId);
          }
          (BTRFSKey, BTRFSRootItem) tuple = searchResult.Value;
          key = tuple.Item1;
          rootDirId = tuple.Item2.RootDirid;
          rootBytenr = tuple.Item2.Bytenr;
          break;
        }
      }

      ExtentBuffer block = ExtentTree.ReedTreeBlock(rootBytenr, true);
      BTRFSRoot root = new BTRFSRoot(rootId, block, key, rootDirId);
      __SubVolumeTree.Add(root);

      return root;
    }

    private BTRFSRoot ReadDefaultRoot()
    {
      BTRFSPath path = BTRFSPath.Create();

      // This matches directory items under the root tree dir object id at any offset; the first
      // match, at slot 0, names the default subvolume through its location object id.
      BTRFSKeyRange range = new BTRFSKeyRange(BTRFSConstants.BTRFS_ROOT_TREE_DIR_OBJECTID, BTRFSConstants.BTRFS_DIR_ITEM_KEY, BTRFSConstants.BTRFS_DIR_ITEM_KEY, 0, ulong.MaxValue);

      if (!__TreeRoot.SearchKeysStart(range, path))
      {
        throw new PartitionException("Cannot read default root");
      }

      BTRFSDirItem dirItem = path.GetStructure(0, data => new BTRFSDirItem(data.Data));

      return ReadRoot(dirItem.Location.ObjectId);
    }
  }

}
