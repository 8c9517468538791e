/*
 * Opens an exFAT volume inside a larger cluster space and exposes its FAT, data area, root
 * directory and allocation bitmap. The constructor bounds the space to the partition, reads the
 * boot sector from its first sector, and derives every other region from boot sector fields, so
 * construction reads the volume immediately. Files and directories are identified by descriptors
 * that are raw copies of their directory entry sets, rebuilt into objects on each lookup, with a
 * null descriptor standing for the root directory.
 */
using System.Runtime.InteropServices;
using System.Text;

using NetFSTools.Space;

using Common;

namespace NetFSTools.exFAT;

public class exFATFileSystem : IFileSystemWithBitmap, IFileSystem
{
    private ExFATBootSector __BootSector;

    private IClusterSpace __Space;

    private IClusterSpace __DataSpace;

    private exFATRootDirectory __RootDirectory;

    private Encoding __Encoding;

    private ExFATBitmap __Bitmap;

    private ExFATAllocationTable __FATTable;

    private readonly Encoding __DefaultEncoding;

    public ulong StartSector { get; }

    public ulong SectorCount { get; }

    public ulong FirstClusterSector => __BootSector.firstClusterSector;

    public IFSDirectory RootDirectory => __RootDirectory;

    public IFSDirectory SystemDirectory => null;

    public IClusterSpace Space => __Space;

    public string FSTypeName => "exFAT";

    public string PartitionLabel => __RootDirectory.PartitionLabel;

    public string FSVersion => __BootSector.versionMajor + "." + __BootSector.versionMinor;

    public bool IsFSCaseSensitive => throw new NotImplementedException();

    public bool HardLinksSupported => false;

    public IPartitionOccupiedSpace OccupiedSpace { get; }

    public IFileSystemBitmap Bitmap => __Bitmap;

    /// <summary>
    /// The boot sector stores sectors per cluster as a power-of-two shift, so a value of 3 means 8
    /// sectors.
    /// </summary>
    public ulong SectorsPerCluster => (uint)(1 << __BootSector.sectorsPerCluster);

    public Encoding Encoding
    {
        get => __Encoding;
        set => __Encoding = value;
    }

    public Encoding DefaultEncoding => __DefaultEncoding;

    public bool Cached
    {
        get => __Space is CachedSpace;
        // Wraps the space at most once and never unwraps it; the FAT and data spaces created in
        // the constructor keep referring to the space they were built on.
        set
        {
            if (value && __Space is not CachedSpace)
            {
                __Space = new CachedSpace(__Space, 7, 128u);
            }
        }
    }

    public IClusterSpace DataSpace => __DataSpace;

    public ExFATAllocationTable FATTable => __FATTable;

    public uint RootDirectoryCluster => __BootSector.rootDirectoryCluster;

    public bool IsEncrypted => false;

    public bool IsUnlocked => true;

    public exFATFileSystem(IClusterSpace space, ulong startSector, ulong sectorCount)
    {
        __Space = (new BoundedClusterSpace(space, startSector, sectorCount)) ?? throw new ArgumentException("exFAT c-tor. Space cannot be null.");
        StartSector = startSector;
        SectorCount = sectorCount;
        // Sector 0 of the bounded space holds the boot sector, read as 512 bytes.
        Segment sectorData = new Segment(512);
        __Space.ReadClusters(0u, 1u, sectorData);
        __BootSector = (ExFATBootSector)Marshal.PtrToStructure(sectorData.Data, typeof(ExFATBootSector));
        uint fatSectorStart = __BootSector.FATSectorStart;
        uint fatSectorCount = __BootSector.FATSectorCount;
        BoundedClusterSpace fatFileSpace = new BoundedClusterSpace(__Space, fatSectorStart, fatSectorCount);
        // The FAT region gets its own cache over its sector range.
        __FATTable = new ExFATAllocationTable(new CachedSpace(fatFileSpace, 7, 128u));
        uint clusterSizeInSectors = (uint)(1 << __BootSector.sectorsPerCluster);
        // The data area runs from the first cluster sector to the end of the partition, regrouped
        // so each cluster spans 2^shift sectors.
        __DataSpace = new ClusterMultiplier(new BoundedClusterSpace(__Space, __BootSector.firstClusterSector, __Space.ClusterCount - __BootSector.firstClusterSector), clusterSizeInSectors);
        __RootDirectory = new exFATRootDirectory(__DataSpace, __FATTable, __BootSector.rootDirectoryCluster);
        // The bitmap is located through the root directory and sized by the boot sector's cluster
        // count.
        __Bitmap = new ExFATBitmap(__RootDirectory.BitmapSpace, __BootSector.clusterCount);
        __Encoding = Encoding.Unicode;
        __DefaultEncoding = __Encoding;
        OccupiedSpace = new PartitionBitmapSpace(this);
    }

    public void Verify(VerifyLevel level)
    {
        throw new NotImplementedException();
    }

    public bool IsDirectory(object descriptor)
    {
        IFsFile systemObject = FSObjectForDescriptor(descriptor);
        bool result = false;
        // With several name records the last one decides; an ExFATFile yields exactly one.
        foreach (IFileNameInfo fileNameInfo in systemObject.EnumFileNames())
        {
            result = fileNameInfo.IsDirectory;
        }
        return result;
    }

    public IFsFile FileForDescriptor(object descrObj)
    {
        if (descrObj == null)
        {
            throw new ArgumentNullException();
        }
        // Descriptors are the byte arrays produced as ExFATFileNameInfo.Descriptor; the bytes are
        // copied into fresh unmanaged memory before parsing.
        byte[] rawDescriptor = descrObj as byte[];
        Segment entryData = new Segment(rawDescriptor.Length);
        Marshal.Copy(rawDescriptor, 0, entryData.Data, rawDescriptor.Length);
        return new ExFATFile(entryData, this);
    }

    public IFSDirectory DirectoryForDescriptor(object descrObj)
    {
        // A null descriptor maps to the root here, whereas FileForDescriptor rejects it.
        if (descrObj == null)
        {
            return __RootDirectory;
        }
        byte[] rawDescriptor = descrObj as byte[];
        Segment entryData = new Segment(rawDescriptor.Length);
        Marshal.Copy(rawDescriptor, 0, entryData.Data, rawDescriptor.Length);
        return new ExFATDirectory(entryData, this);
    }

    public IFsFile FSObjectForDescriptor(object descrObj)
    {
        if (descrObj == null)
        {
            return __RootDirectory;
        }
        byte[] rawDescriptor = descrObj as byte[];
        Segment entryData = new Segment(rawDescriptor.Length);
        Marshal.Copy(rawDescriptor, 0, entryData.Data, rawDescriptor.Length);
        // A non-null descriptor always gives a plain file object, even for a directory;
        // DirectoryForDescriptor builds directory objects.
        return new ExFATFile(entryData, this);
    }

    public IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory directory)
    {
        if (directory == null)
        {
            throw new ArgumentNullException();
        }
        foreach (IFileNameInfo info in directory.EnumDirContents(this))
        {
            yield return info;
        }
    }

    public bool IsRootDirDescriptor(object descriptor)
    {
        return descriptor == null;
    }
}
