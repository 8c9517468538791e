/*
 * Groups the LVM labels that belong to one volume group into a single container and finds the file
 * systems inside its logical volumes. Create reads the label of the given partition. When the
 * group spans several physical volumes, it collects the other LVM partitions with the same group
 * Id, merges them into the given partition record and removes them from the caller's list. Each
 * physical volume's disk region is paired with its metadata entry by UUID. GetFileSystems then
 * builds a readable space per logical volume, runs a partition search in it and caches the
 * resulting records.
 */
using Common;
using System.Collections.Generic;
using System.Linq;
using NetFSTools.LVM.Exceptions;
using NetFSTools.LVM.Structures;
using NetFSTools.SearchPartitions;
using NetFSTools.Space;
using static System.String;
using static System.StringComparison;

namespace NetFSTools.LVM
{
    public class LVMContainer
    {
        /// <summary>
        /// Cache for GetFileSystems; null until the first call completes.
        /// </summary>
        List<FnMPartitionInfo> __FileSystems = null;

        /// <summary>
        /// A logical volume is expected to hold one file system; finding more than this is logged.
        /// </summary>
        private const int NORMAL_PARTITION_COUNT_IN_LOGICAL_VOLUME = 1;

        internal readonly LVMContainerBootSector BootSector;
        internal readonly IReadOnlyList<LVMContainerBootSector> AnotherBootSectors;
        /// <summary>
        /// Start sector of the merged partition record, used as the base when converting logical
        /// volume offsets to disk sectors.
        /// </summary>
        readonly ulong __StartSector;
        /// <summary>
        /// One readable per physical volume of the group, built in Create from the regions paired
        /// with metadata entries.
        /// </summary>
        readonly IReadOnlyList<LVMPhysicalVolumeReadable> __AllPhysicalVolumes;

        public string ContainerName => BootSector.VolumeGroup.Name;

        private LVMContainer(
            LVMContainerBootSector bootSector,
            ulong startSector,
            IReadOnlyList<LVMContainerBootSector> anotherBootSectors,
            IReadOnlyList<LVMPhysicalVolumeReadable> allPhysicalVolumes
        )
        {
            BootSector = bootSector;
            __StartSector = startSector;
            AnotherBootSectors = anotherBootSectors;
            __AllPhysicalVolumes = allPhysicalVolumes;
        }

        /// <summary>
        /// Returns null when the group lists N physical volumes but the number of other matching
        /// labels found is not N-1. Exceptions from reading any label in partitionsList, including
        /// labels of unrelated groups, propagate out. For a multi-volume group that succeeds, both
        /// partitionsList and partition are modified in place.
        /// </summary>
        public static LVMContainer Create(IClusterSpace space, FnMPartitionInfo partition, List<FnMPartitionInfo> partitionsList)
        {
            ulong bootSectorLBA = (ulong)partition.CustomBootSectorLBA;
            string searchString = partition.PartitionLabel;

            LVMContainerBootSector bootSector = LVMContainerBootSector.Create(space, bootSectorLBA, searchString);
            
            // Region of the main physical volume, from the sector its label points back to,
            // spanning the device size recorded in the metadata.
            IClusterSpace rootSpace = new BoundedClusterSpace(space, bootSector.StartSector, bootSector.SectorCount);

            List <LVMContainerBootSector> anotherBootSectors = new List<LVMContainerBootSector>();
            List<LVMPhysicalVolumeReadable> allPhysicalVolumes = new List<LVMPhysicalVolumeReadable>();
            List<IClusterSpace> allClusterSpaces = new List<IClusterSpace>();

            if (bootSector.VolumeGroup.PhysicalVolumes.Count > 1)
            {
                List<FnMPartitionInfo> anotherPartitionsInThisFileSystem = new List<FnMPartitionInfo>();

                // The given partition is itself in this list; the StartSector test below excludes
                // it.
                foreach (FnMPartitionInfo fnm in partitionsList.Where(it=>it.FSType == FileSystemType.LVM))
                {
                    LVMContainerBootSector otherBootSector = LVMContainerBootSector.Create(space, (ulong)fnm.CustomBootSectorLBA, fnm.PartitionLabel);
                    if (
                        otherBootSector.VolumeGroup.PhysicalVolumes.Count==bootSector.VolumeGroup.PhysicalVolumes.Count &&
                        otherBootSector.VolumeGroup.Id==bootSector.VolumeGroup.Id &&
                        otherBootSector.StartSector!=bootSector.StartSector
                    )
                    {
                        allClusterSpaces.Add(new BoundedClusterSpace(space, otherBootSector.StartSector, otherBootSector.SectorCount));
                        anotherPartitionsInThisFileSystem.Add(fnm);
                        anotherBootSectors.Add(otherBootSector);
                    }
                }
                // Example: a group of 3 physical volumes needs exactly 2 matches here; finding
                // only 1 means a member is missing, and no container is built.
                if (anotherPartitionsInThisFileSystem.Count != bootSector.VolumeGroup.PhysicalVolumes.Count - 1)
                {
                    return null;
                }

                // After this step the caller's list keeps only the given partition for this group.
                partitionsList.RemoveAll(anotherPartitionsInThisFileSystem.Contains);
                anotherPartitionsInThisFileSystem.Add(partition);

                // The record now covers all members: earliest label LBA, earliest start and summed
                // length. Example: members at 2048 (1000000 sectors) and 3000000 (500000 sectors)
                // give start 2048 and count 1500000.
                partition.CustomBootSectorLBA = anotherPartitionsInThisFileSystem.Min(it => it.CustomBootSectorLBA);
                partition.StartSector = anotherPartitionsInThisFileSystem.Min(it =>it.StartSector);
                partition.SectorsCount = anotherPartitionsInThisFileSystem.Sum(it => it.SectorsCount);
            }
            // The main region goes last, after the matches, mirroring allBootSectors.
            allClusterSpaces.Add(rootSpace);


            var volumeGroup = bootSector.VolumeGroup;
            // allClusterSpaces holds the matches in discovery order and the main volume last, as
            // allBootSectors does. Each space is paired with the physical volume whose Id, without
            // dashes, matches its label's UUID, so the metadata order does not matter.
            List<LVMContainerBootSector> allBootSectors = anotherBootSectors.Append(bootSector).ToList();
            // First throws if no physical volume in the metadata has the label's UUID. A group
            // listing zero volumes yields no readables.
            for (int m = 0; m < volumeGroup.PhysicalVolumes.Count; ++m)
            {
                allPhysicalVolumes.Add(
                    new LVMPhysicalVolumeReadable(allClusterSpaces[m], volumeGroup.ExtentSizeInSectors, volumeGroup.PhysicalVolumes.First(pv => pv.IdWithoutDashes == allBootSectors[m].PVHeaders.Item2.UUID))
                );
            }

            // Logical volume offsets are later based on the merged record's start, not on any
            // single member's region.
            return new LVMContainer(bootSector, (ulong)partition.StartSector, anotherBootSectors, allPhysicalVolumes);
        }

        /// <summary>
        /// Later calls return the cached list, so the log is only used on the first call.
        /// </summary>
        public List<FnMPartitionInfo> GetFileSystems(IPartitionsFinderLog log)
        {
            if (__FileSystems != null)
                return __FileSystems;
            List<FnMPartitionInfo> fileSystems = new List<FnMPartitionInfo>();
            var volumeGroup = BootSector.VolumeGroup;
            volumeGroup.LogicalVolumes.ToList().ForEach(logicalVolume =>
            {
                LVMLogicalVolumeReadable readable = null;
                // Any failure while building the readable, such as a non-linear segment or an
                // unknown volume name, skips this logical volume; the return only leaves this
                // lambda.
                try
                {
                    readable = LVMLogicalVolumeReadable.Create(__AllPhysicalVolumes, logicalVolume, __StartSector, volumeGroup.ExtentSizeInSectors);
                }
                catch
                {
                    return;
                }

                FnMPartitionFinder finder = new FnMPartitionFinder(readable);
                // Keeps the search from reporting this same group again from inside one of its own
                // logical volumes.
                finder.IgnoreLVMWithID.Add(volumeGroup.Id);
                finder.QuickSearch(EmptyLongOperation.Instance, 0, 4096, readable.ClusterSize);
                // Only the first found partition is used. If it has no valid file system, nothing
                // is added for this volume.
                if (finder.FoundPartitions.Count >= NORMAL_PARTITION_COUNT_IN_LOGICAL_VOLUME)
                {
                    FnMPartitionInfo partitionInfo = finder.FoundPartitions[0];
                    if (partitionInfo.ValidFileSystem != null)
                    {
                        // The found start is relative to the logical volume; adding the volume's
                        // absolute sector turns it into a disk position.
                        partitionInfo.StartSector += (long)readable.GetAbsoluteSector();
                        partitionInfo.ValidFileSystem = new FileSystemInLogicalVolume(this, partitionInfo.ValidFileSystem);
                        partitionInfo.IsSubItem = true;
                        fileSystems.Add(partitionInfo);
                    }
                }
                else
                {
                    // When no partition is found, the whole logical volume is recorded as Unknown
                    // under its own name and sized by the readable's cluster count.
                    FnMPartitionInfo partitionInfo = new FnMPartitionInfo(FileSystemType.Unknown, (long)readable.GetAbsoluteSector(), (long)readable.ClusterCount, logicalVolume.Name);
                    partitionInfo.IsSubItem = true;
                    fileSystems.Add(partitionInfo);
                }

                if (finder.FoundPartitions.Count > 1)
                    log?.NewMessage(finder.FoundPartitions.Count + " partition were found in logical volume. Expected: " + NORMAL_PARTITION_COUNT_IN_LOGICAL_VOLUME);
            });


            __FileSystems = fileSystems;
            return __FileSystems;
        }
    }
}
