/*
 * One file in a file system: descriptor, identifier, link target, data streams, names, and used
 * and metadata extents. GetMetadataSectors takes a start sector, while GetMetadataClusters takes
 * no argument.
 */
using System.Collections.Generic;
using Common;

namespace NetFSTools;

public interface IFsFile
{
    object Descriptor { get; }
    object Identifier { get; }
    string SymbolicLink { get; }
    IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace space);
    IEnumerable<IFileNameInfo> EnumFileNames();
    ExtentList GetUsedClusters(FSFileAbortToken abortHelper);
    ExtentList GetMetadataSectors(ulong startSector);
    ExtentList GetMetadataClusters();
}
