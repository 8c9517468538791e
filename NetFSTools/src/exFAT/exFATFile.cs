/*
 * Represents an exFAT file by its parsed directory entry set, resolving its data through the
 * owning file system's FAT and data space. The single data stream is the file's cluster chain
 * linearized and cut to the recorded file size, and it reports no metadata sectors or clusters.
 */
using NetFSTools.Space;

using Common;

namespace NetFSTools.exFAT;

public class ExFATFile : IFsFile
{
    private readonly exFATFileSystem __FileSystem;

    public ExFATFileNameInfo FileNameInfo { get; }

    public object Descriptor => FileNameInfo.Descriptor;

    /// <summary>
    /// The identifier is the raw entry-set bytes, the same object as the descriptor.
    /// </summary>
    public object Identifier => Descriptor;

    public string SymbolicLink => null;

    public ExFATFile(Segment entryData, exFATFileSystem fileSystem)
    {
        FileNameInfo = new ExFATFileNameInfo(entryData);
        __FileSystem = fileSystem;
    }

    private ILinearSpace GetUsedLinearSpace()
    {
        return new ClusterLinearizer(FileNameInfo.GetUsedSpace(__FileSystem.FATTable, __FileSystem.DataSpace), FileNameInfo.FileSize);
    }

    public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace space)
    {
        yield return GetUsedLinearSpace();
    }

    public IEnumerable<IFileNameInfo> EnumFileNames()
    {
        yield return FileNameInfo;
    }

    public ExtentList GetUsedClusters(FSFileAbortToken abortHelper)
    {
        return FileNameInfo.GetClusterChain(__FileSystem.FATTable, __FileSystem.DataSpace, abortHelper);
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
