/*
 * Common view of a file system: root and system directories, cluster spaces, sector geometry, type
 * name, label, version, and encoding and caching settings. Directories and files are reached
 * through untyped descriptor objects, which IsDirectory, FileForDescriptor, DirectoryForDescriptor
 * and IsRootDirDescriptor each accept. Verify takes a VerifyLevel, and encryption and unlock state
 * are reported separately.
 */
using System.Collections.Generic;
using System.Text;
using Common;
using NetFSTools.Space;

namespace NetFSTools;

public interface IFileSystem
{
    IFSDirectory RootDirectory { get; }
    IFSDirectory SystemDirectory { get; }
    IClusterSpace Space { get; }
    IClusterSpace DataSpace { get; }
    ulong StartSector { get; }
    ulong SectorCount { get; }
    string FSTypeName { get; }
    string PartitionLabel { get; }
    string FSVersion { get; }
    bool IsFSCaseSensitive { get; }
    bool HardLinksSupported { get; }
    IPartitionOccupiedSpace OccupiedSpace { get; }
    ulong SectorsPerCluster { get; }
    ulong FirstClusterSector { get; }

    void Verify(VerifyLevel level);
    bool IsDirectory(object descriptor);
    IFsFile FileForDescriptor(object descriptor);
    IFSDirectory DirectoryForDescriptor(object descriptor);
    IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory directory);
    bool IsRootDirDescriptor(object descriptor);

    Encoding Encoding { get; set; }
    Encoding DefaultEncoding { get; }
    bool Cached { get; set; }
    bool IsEncrypted { get; }
    bool IsUnlocked { get; }
}
