using System.Runtime.InteropServices;
using System.Text;

using NetFSTools.Space;

using Common;

namespace NetFSTools.exFAT;

/// <summary>
/// The root directory: its clusters follow the FAT from the boot sector's root cluster. Besides the
/// file entry sets it holds the volume label and the allocation bitmap entries.
/// </summary>
public class exFATRootDirectory : IFSDirectory
{
    private readonly ExFATAllocationTable __FATTable;

    private readonly uint __FirstCluster;

    private readonly IClusterSpace __DirectorySpace;

    public IClusterSpace BitmapSpace { get; }

    public string PartitionLabel { get; } = "";

    public object Descriptor => null;

    public object Identifier => Descriptor;

    public string SymbolicLink => null;

    public exFATRootDirectory(IClusterSpace dataSpace, ExFATAllocationTable fatTable, uint firstCluster)
    {
        __FATTable = fatTable ?? throw new ArgumentNullException(nameof(fatTable));
        __FirstCluster = firstCluster;
        __DirectorySpace = new MappedClusterSpace(dataSpace, fatTable.GetChainForCluster(firstCluster, new FSFileAbortToken()));
        Segment clusterData = new Segment(__DirectorySpace.ClusterSize);
        for (ulong cluster = 0; cluster < __DirectorySpace.ClusterCount; cluster++)
        {
            __DirectorySpace.ReadClusters(cluster, 1u, clusterData);
            for (int offset = 0; offset < (int)clusterData.Size; offset += 32)
            {
                byte entryType = Marshal.ReadByte(clusterData.Data, offset);
                if (entryType == ExFATConstants.ENTRY_EOD)
                {
                    return;
                }
                if (entryType == ExFATConstants.ENTRY_LABEL)
                {
                    byte[] label = new byte[Math.Min((int)Marshal.ReadByte(clusterData.Data, offset + 1), 11) * 2];
                    Marshal.Copy(clusterData.Data + offset + 2, label, 0, label.Length);
                    PartitionLabel = Encoding.Unicode.GetString(label);
                }
                else if (entryType == ExFATConstants.ENTRY_BITMAP && BitmapSpace == null)
                {
                    uint bitmapCluster = (uint)Marshal.ReadInt32(clusterData.Data, offset + 20);
                    BitmapSpace = new MappedClusterSpace(dataSpace, fatTable.GetChainForCluster(bitmapCluster, new FSFileAbortToken()));
                }
            }
        }
    }

    public IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem FileSystem, bool fast = false)
    {
        return ExFATDirectory.EnumEntrySets(__DirectorySpace);
    }

    public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace space)
    {
        yield return new ClusterLinearizer(__DirectorySpace);
    }

    public IEnumerable<IFileNameInfo> EnumFileNames()
    {
        yield break;
    }

    public ExtentList GetUsedClusters(FSFileAbortToken abortHelper)
    {
        return __FATTable.GetChainForCluster(__FirstCluster, abortHelper);
    }

    public ExtentList GetMetadataSectors(ulong startSector)
    {
        return new ExtentList();
    }

    public ExtentList GetMetadataClusters()
    {
        return new ExtentList();
    }
}
