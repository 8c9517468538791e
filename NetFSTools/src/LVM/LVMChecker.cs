/*
 * Reports what was found in one LVM container as a series of notify messages, then marks the job
 * complete. The checker takes the partition record produced by partition search and uses the
 * container and sub-items already attached to it, without reading the space itself. All output
 * goes through Emit with localized strings from Str.Get.
 */
using System.Collections.Generic;
using Common;
using NetFSTools.LVM.Structures;
using NetFSTools.Space;

namespace NetFSTools.LVM
{
    public class LVMChecker : BaseSpaceCheckerJob
    {
        /// <summary>
        /// Partition record for the LVM container; its LVMContainer and SubItems supply every
        /// message below.
        /// </summary>
        readonly SearchPartitions.FnMPartitionInfo __Info;
        public LVMChecker(IClusterSpace space,int reportPeriod,SearchPartitions.FnMPartitionInfo info) : base(space, 1, reportPeriod) { __Info = info; }
        /// <summary>
        /// Runs once per job. Expects __Info.LVMContainer to be non-null, since LVMContainer.Create
        /// returns null when not every physical volume of a multi-volume group was found.
        /// </summary>
        protected override void JobProc(object context)
        {
            LVMContainer container = __Info.LVMContainer;
            LVMContainerBootSector mainBouteSector = container.BootSector;

            // The main label comes first, then the labels of the group's other physical volumes.
            // Sorting by BootSectorLBA makes the output follow disk order, whatever order Create
            // found them in. Example: labels at LBA 900001, 2049 and 500001 are reported as 2049,
            // 500001, 900001.
            List<LVMContainerBootSector> listOfBootsectors = new List<LVMContainerBootSector>() { mainBouteSector };
            listOfBootsectors.AddRange(container.AnotherBootSectors);
            listOfBootsectors.Sort((LVMContainerBootSector a, LVMContainerBootSector b) => a.BootSectorLBA.CompareTo(b.BootSectorLBA));
            foreach (LVMContainerBootSector bootSector in listOfBootsectors)
            {
                Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_PartitionChecker_LVM_FoundPhysicalVolume", bootSector.BootSectorLBA, bootSector.PVHeaders.Item2.UUID, bootSector.PVHeaders.Item2.PhysicalVolumeSizeInBytes, bootSector.PVHeaders.Item3.Version));
            }
            // Group-level details come only from the main label's parsed metadata; the other
            // labels carry the same group Id, because Create required it.
            Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_PartitionChecker_LVM_FoundVolumeGroup", mainBouteSector.VolumeGroup.Name, mainBouteSector.VolumeGroup.Id, mainBouteSector.VolumeGroup.ExtentSizeInSectors));

            // An empty physical volume list gets its own message instead of an empty title.
            if (mainBouteSector.VolumeGroup.PhysicalVolumes.Count == 0)
                Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_PartitionChecker_LVM_PhysicalVolumeNotFound"));
            else
            {
                Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_PartitionChecker_LVM_PhysicalVolumeTitle"));
                foreach (PhysicalVolume pv in mainBouteSector.VolumeGroup.PhysicalVolumes)
                    Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_PartitionChecker_LVM_PhysicalVolumeDescription", pv.Name, pv.Id, pv.Device, pv.DeviceSizeInSectors, pv.StartExtentInSectors, pv.ExtentCount));
            }
            if (mainBouteSector.VolumeGroup.LogicalVolumes.Count == 0)
                Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_PartitionChecker_LVM_VolumeGroupNotFound"));
            else
            {
                Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_PartitionChecker_LVM_VolumeGroupTitle"));
                foreach (LogicalVolume lv in mainBouteSector.VolumeGroup.LogicalVolumes)
                    Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_PartitionChecker_LVM_VolumeGroupNotDescription", lv.Name, lv.Id));
            }

            // SubItems are expected to hold the records found inside the logical volumes. A
            // non-empty label selects the second message key, whose argument order differs from
            // the first.
            Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_PartitionChecker_LVM_Partitions"));
            if (__Info.SubItems.Length > 0)
            {
                foreach (SearchPartitions.FnMPartitionInfo fnm in __Info.SubItems)
                {
                    if (string.IsNullOrEmpty(fnm.PartitionLabel))
                        Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_FileSystems_FoundPartitionAt", fnm.PositiveStartSector, fnm.FriendlyPartitionSize, fnm.FriendlyFSType));
                    else
                        Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_FileSystems_FoundPartitionWithLabelAt", fnm.PositiveStartSector, fnm.PartitionLabel, fnm.FriendlyFSType, fnm.FriendlyPartitionSize));
                }
            }
            else
                Emit(ESpaceCheckerMessageType.FscmtNotify, Str.Get("Diagnostics_PartitionChecker_LVM_PartitionsNotFound"));
            // Progress goes straight to 100 because the whole report is emitted in one pass.
            SetupPercent(100);
        }
    }
}
