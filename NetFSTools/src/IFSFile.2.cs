/*
 * Declares what a file-system file exposes: a descriptor, its names, its data streams over a
 * cluster space, and its used sectors.
 */
using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    public interface IFSFile
    {
        object Descriptor
        {
            get;
        }

        IEnumerable<IFileNameInfo> EnumFileNames();

        IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace Space);

        ExtentList GetUsedSectors(FSFileAbortHelper abortHelper);
    }
}
