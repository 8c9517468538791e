/*
 * Makes a file system found inside an LVM logical volume usable wherever an IFileSystem is
 * expected. Each property and method forwards straight to the inner FileSystem, and the results
 * pass back unchanged. The LVMContainer is stored beside it and exposed only through Container.
 * The two setters (Encoding and Cached) write through to the inner object, so the change is also
 * seen by any other code holding that object.
 */
using Common;
using NetFSTools.Space;
using System.Text;
using System.Collections.Generic;


namespace NetFSTools.LVM {
    /// <summary>
    /// This class has currently no real value other than to act as a container for the LVM descriptor and the actually FileSystem within the LVM.
    /// </summary>
    public class FileSystemInLogicalVolume : IFileSystem
    {
        /// <summary>
        /// Kept only for callers to inspect; no member of this class reads it, so it never changes
        /// what the forwarded calls return.
        /// </summary>
        public LVMContainer Container { get; }
        public IFileSystem FileSystem { get; }

        /// <summary>
        /// Neither argument is checked; a null fs is only noticed at the first forwarded member,
        /// which then throws NullReferenceException.
        /// </summary>
        public FileSystemInLogicalVolume(LVMContainer container, IFileSystem fs)
        {
            this.Container = container;
            this.FileSystem = fs;
        }

        public IFSDirectory RootDirectory {
            get { return FileSystem.RootDirectory; }
        }

        public IFSDirectory SystemDirectory {
            get { return FileSystem.SystemDirectory; }
        }

        public IClusterSpace Space {
            get { return FileSystem.Space; }
        }

        /// <summary>
        /// Sector positions are the inner file system's own values; nothing here offsets them by
        /// the container's location.
        /// </summary>
        public ulong StartSector {
            get { return FileSystem.StartSector; }
        }

        public ulong SectorCount {
            get { return FileSystem.SectorCount; }
        }

        public string FSTypeName {
            get { return FileSystem.FSTypeName; }
        }

        public string PartitionLabel {
            get { return FileSystem.PartitionLabel; }
        }

        public string FSVersion {
            get { return FileSystem.FSVersion; }
        }

        public bool IsFSCaseSensitive {
            get { return FileSystem.IsFSCaseSensitive; }
        }

        public bool HardLinksSupported {
            get { return FileSystem.HardLinksSupported; }
        }

        public IPartitionOccupiedSpace OccupiedSpace {
            get { return FileSystem.OccupiedSpace; }
        }

        public ulong SectorsPerCluster {
            get { return FileSystem.SectorsPerCluster; }
        }

        public ulong FirstClusterSector {
            get { return FileSystem.FirstClusterSector; }
        }

        public Encoding Encoding {
            get {
                return FileSystem.Encoding;
            }
            // Writes through to the inner file system, so readers of either object see the new
            // encoding.
            set {
                FileSystem.Encoding = value;
            }
        }

        public Encoding DefaultEncoding {
            get { return FileSystem.DefaultEncoding; }
        }

        public bool Cached {
            get {
                return FileSystem.Cached;
            }
            // Whatever the inner file system does with this flag applies here too; this wrapper
            // keeps no cache state of its own.
            set {
                FileSystem.Cached = value;
            }
        }

        public bool IsEncrypted {
            get { return FileSystem.IsEncrypted; }
        }

        public bool IsUnlocked {
            get { return FileSystem.IsUnlocked; }
        }

        public IClusterSpace DataSpace {
            get { return FileSystem.DataSpace; }
        }

        public IFSDirectory DirectoryForDescriptor(object descriptor) {
            return FileSystem.DirectoryForDescriptor(descriptor);
        }

        public IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory directory) {
            return FileSystem.EnumDirContents(directory);
        }

        public IFsFile FileForDescriptor(object descriptor) {
            return FileSystem.FileForDescriptor(descriptor);
        }

        public bool IsDirectory(object descriptor) {
            return FileSystem.IsDirectory(descriptor);
        }

        public bool IsRootDirDescriptor(object descriptor) {
            return FileSystem.IsRootDirDescriptor(descriptor);
        }

        /// <summary>
        /// Results and exceptions from the inner Verify pass out unchanged.
        /// </summary>
        public void Verify(VerifyLevel level) {
            FileSystem.Verify(level);
        }
    }
}
