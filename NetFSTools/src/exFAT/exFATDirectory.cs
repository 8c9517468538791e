/*
 * Reads an exFAT directory as a stream of 32-byte entries, yielding one file name record per file
 * entry set found. The directory's cluster chain is mapped into a contiguous cluster space, then
 * scanned cluster by cluster with one reused buffer. Entry sets that cross a cluster boundary are
 * reassembled into a new segment before parsing.
 */
using System.Runtime.InteropServices;

using NetFSTools.Space;

using Common;

namespace NetFSTools.exFAT;

public class ExFATDirectory : ExFATFile, IFSDirectory, IFsFile
{
    public ExFATDirectory(Segment entryData, exFATFileSystem fileSystem)
        : base(entryData, fileSystem)
    {
    }

    /// <summary>
    /// Resolves the underlying exFAT file system to reach its FAT and data space, so the
    /// directory's clusters are found from its own start cluster.
    /// </summary>
    public IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem FileSystem, bool fast = false)
    {
        exFATFileSystem fs = FileSystem.TryGetRealFileSystem() as exFATFileSystem;
        ExFATAllocationTable fatTable = fs.FATTable;
        IClusterSpace directorySpace = FileNameInfo.GetUsedSpace(fatTable, fs.DataSpace);
        return EnumEntrySets(directorySpace);
    }

    /// <summary>
    /// The file entry sets of a directory's clusters; exFATRootDirectory reads the root with it.
    /// </summary>
    internal static IEnumerable<IFileNameInfo> EnumEntrySets(IClusterSpace directorySpace)
    {
        uint currentCluster = 0u;
        uint currentOffset = 0u;
        Segment clusterData = new Segment(directorySpace.ClusterSize);
        directorySpace.ReadClusters(currentCluster, 1u, clusterData);
        for (; ; )
        {
            byte entryType = Marshal.ReadByte(clusterData.Data, (int)currentOffset);
            // Entries other than file entries are stepped over 32 bytes at a time; an
            // end-of-directory entry stops the scan at once.
            if (entryType != ExFATConstants.ENTRY_FILE)
            {
                if (entryType == ExFATConstants.ENTRY_EOD)
                {
                    yield break;
                }
                currentOffset += 32;
            }
            else
            {
                // Byte 1 of a file entry is its secondary count, so a count of 2 gives a set of 3
                // entries, 96 bytes.
                uint entrySize = (uint)((Marshal.ReadByte(clusterData.Data, (int)(currentOffset + 1)) + 1) * 32);
                Segment fileEntryData = null;
                if (currentOffset + entrySize > clusterData.Size)
                {
                    uint first = (uint)(clusterData.Size - currentOffset);
                    fileEntryData = new Segment(entrySize);
                    fileEntryData.FillFrom(clusterData, currentOffset, 0u, first);
                    uint copied = first;
                    while (copied < entrySize)
                    {
                        // If the chain ends before the set is complete, enumeration stops without
                        // yielding the partial set.
                        if (++currentCluster >= directorySpace.ClusterCount)
                        {
                            yield break;
                        }
                        directorySpace.ReadClusters(currentCluster, 1u, clusterData);
                        uint chunk = Math.Min(entrySize - copied, (uint)clusterData.Size);
                        fileEntryData.FillFrom(clusterData, 0u, copied, chunk);
                        copied += chunk;
                        // The offset now points just past the copied bytes in the newly read
                        // cluster.
                        currentOffset = chunk;
                    }
                }
                else
                {
                    fileEntryData = clusterData.Slice(currentOffset, entrySize);
                    currentOffset += entrySize;
                }
                yield return new ExFATFileNameInfo(fileEntryData);
            }
            if (currentOffset >= directorySpace.ClusterSize)
            {
                if (++currentCluster == directorySpace.ClusterCount)
                {
                    break;
                }
                directorySpace.ReadClusters(currentCluster, 1u, clusterData);
                currentOffset = 0u;
            }
        }
    }
}
