/*
 * Reads basic file facts from a structure at an offset within a buffer, writes each fact back
 * through a ref parameter and returns a bool.
 */
using Common;

namespace NetFSTools;

public interface IFileInformationProvider
{
    bool GetFileBaseInformation(Segment structureContainingBuffer, uint structureOffset, FSScannerContext context,
        ref bool isDirectory, ref bool isDeleted, ref string fileName, ref ulong fileStartAbsoluteAddress,
        ref uint clusterSize, ref uint skipBytes, ref int preferredValidatorIndex);
}
