/*
 * Reads a disk's partition layout through an IClusterSpace and classifies each partition.
 * Classification uses the table's type code, then checks boot sectors and superblocks.
 * EnumPartitions starts __EnumPartitionsRecursive at sector 0. That walks the MBR and any chained
 * extended tables, mapping type bytes through __PartitionByte2TypeStatus. When it meets a
 * protective 0xEE entry it switches to ReadGPT, which maps type GUIDs through
 * __PartitionGUID2Type. Both paths refine Linux, HFS and LVM guesses by reading the partition
 * itself, and record in RealStartingSector where the detected structure begins. A parallel
 * recursion lists the sectors that hold the tables themselves so fragmenters can skip them.
 * Clusters of diskSpace serve as sectors throughout, and every address is in those units.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;

using Common;

using HFS = NetFSTools.HFS;
using LVM = NetFSTools.LVM;
using Ext = NetFSTools.Ext;
using GPT = NetFSTools.GPT;
using NTFS = NetFSTools.NTFS;
using exFAT = NetFSTools.exFAT;
using XFS = NetFSTools.XFS;
using BTRFS = NetFSTools.BTRFS;
using Pooling = NetFSTools.Space;

namespace NetFSTools
{
    /// <summary>
    /// Exception that indicates an error when parsing the partition table
    /// </summary>
    public class PartitionTableError : Exception
    {
        /// <summary>
        /// Create error with a specific message
        /// </summary>
        /// <param name="message"><see cref="Exception.Message"/></param>
        public PartitionTableError(string message): base(message)
        {
        }
    }

    /// <summary>
    /// Holds no state, so every call rereads the disk. Both public methods are lazy iterators:
    /// nothing is read until they are enumerated, and read errors or PartitionTableError surface
    /// during enumeration, not at the call.
    /// </summary>
    public static class PartitionTable
    {
        /// <summary>
        /// Tells the recursion how to resolve an extended entry's starting_sector. PasStandard is
        /// used only for the table at the top of the walk. Pas0F is used for every table reached
        /// through an extended entry; there, nested extended links are added to extendedBaseSector
        /// instead of to the current table's own sector.
        /// </summary>
        enum PartitionAddressScheme
        {
            PasStandard,
            Pas0F
        }

        // Helper function for converting the type guid to a filesystem type and status
        private static void __PartitionGUID2Type(System.Guid pt, out FileSystemType partitionType)
        {
            // Compared in order against known GUIDs; anything unmatched falls to Unknown. Several
            // recognised GUIDs (journal, the ZFS variants) also yield Unknown, so Unknown does not
            // mean the GUID was unrecognised. EXT2, HFSOld and LVM here are only first guesses:
            // ReadGPT replaces them after probing the partition, while the FAT32 for the EFI GUID
            // and the NTFS result are kept as they are.
            if (pt == GPT.GPTTypes.M_APFS_PARTITION) {
                partitionType = FileSystemType.APFS;
            } else if (pt == GPT.GPTTypes.M_HFS_PARTITION) {
                partitionType = FileSystemType.HFS.HFSOld;
            } else if (pt == GPT.GPTTypes.EFI_SYSTEM_PARTITION) {
                partitionType = FileSystemType.FAT.FAT32;
            } else if (pt == GPT.GPTTypes.W_BASIC_DATA_PARTITION ||
                       pt == GPT.GPTTypes.W_WINDOWS_RECOVERY_ENVIRONMENT) {
                partitionType = FileSystemType.NTFS;
            } else if (pt == GPT.GPTTypes.L_DATA_PARTITION_NEW) {
                // EXT2 stands for the whole Linux family: because it is an EXT type, the caller's
                // `is FileSystemType.EXT` test routes it to ParseLinuxEntry. That probe can turn
                // it into LVM, BTRFS, XFS, a specific Ext version or Unknown.
                partitionType = FileSystemType.EXT.EXT2;
            } else if (pt == GPT.GPTTypes.M_JOURNAL_PARTITION) {
                partitionType = FileSystemType.Unknown;
            } else if (pt == GPT.GPTTypes.L_LVM_PARTITION) {
                partitionType = FileSystemType.LVM;
            } else if (pt == GPT.GPTTypes.F_ZFS_PARTITION ||
                       pt == GPT.GPTTypes.M_ZFS_PARTITION ||
                       pt == GPT.GPTTypes.MIDNIGHT_BSD_ZFS_PARTITION) {
                partitionType = FileSystemType.Unknown;
            } else if (pt == GPT.GPTTypes.W_MICROSOFT_RESERVED_PARTITION) {
                partitionType = FileSystemType.UtilityPartition.MicrosoftReserved;
            } else if (pt == GPT.GPTTypes.L_RESERVER) {
                partitionType = FileSystemType.UtilityPartition.LinuxSwap;
            } else if (pt == GPT.GPTTypes.S_RESERVER_PARTITION_1 ||
                       pt == GPT.GPTTypes.S_RESERVER_PARTITION_2 ||
                       pt == GPT.GPTTypes.S_RESERVER_PARTITION_3 ||
                       pt == GPT.GPTTypes.S_RESERVER_PARTITION_4 ||
                       pt == GPT.GPTTypes.S_RESERVER_PARTITION_5) {
                partitionType = FileSystemType.UtilityPartition.SolarisReserved;
            } else if (pt == GPT.GPTTypes.BIOS_BOOT_PARTITION) {
                partitionType = FileSystemType.UtilityPartition.BIOSBoot;
            } else if (pt == GPT.GPTTypes.F_BOOT_PARTITION) {
                partitionType = FileSystemType.UtilityPartition.FreeBSDBoot;
            } else if (pt == GPT.GPTTypes.M_BOOT_PARTITION) {
                partitionType = FileSystemType.UtilityPartition.MacOSBoot;
            } else if (pt == GPT.GPTTypes.S_BOOT_PARTITION) {
                partitionType = FileSystemType.UtilityPartition.SolarisBoot;
            } else if (pt == GPT.GPTTypes.SONY_BOOT_PARTITION) {
                partitionType = FileSystemType.UtilityPartition.SonyBoot;
            } else if (pt == GPT.GPTTypes.LENOVO_BOOT_PARTITION) {
                partitionType = FileSystemType.UtilityPartition.LenovoBoot;
            } else if (pt == GPT.GPTTypes.M_CORE_STORAGE_CONTAINER) {
                partitionType = FileSystemType.UtilityPartition.MacOSCoreStorage;
            } else if (pt == GPT.GPTTypes.F_SWAP_PARTITION) {
                partitionType = FileSystemType.UtilityPartition.FreeBSDSwap;
            } else if (pt == GPT.GPTTypes.L_SWAP_PARTITION) {
                partitionType = FileSystemType.UtilityPartition.LinuxSwap;
            } else if (pt == GPT.GPTTypes.S_SWAP_PARTITION) {
                partitionType = FileSystemType.UtilityPartition.SolarisSwap;
            } else if (pt == GPT.GPTTypes.W_LOGICAL_DISK_MANAGER_METADATA_PARTITION) {
                partitionType = FileSystemType.UtilityPartition.LDMMetadata;
            } else if (pt == GPT.GPTTypes.W_LOGICAL_DISK_MANAGER_DATA_PARTITION) {
                partitionType = FileSystemType.UtilityPartition.LDMData;
            } else {
                partitionType = FileSystemType.Unknown;
            }
        }

        // Helper function for converting the type byte to a filesystem type and status
        private static void __PartitionByte2TypeStatus(byte pt, out FileSystemType partitionType)
        {
            // Preset so that any byte not listed in the switch, including 0x00, leaves the
            // partition as Unknown.
            partitionType = FileSystemType.Unknown;

            // Uses C# `or` patterns; stacked case labels share one assignment. Each listed byte
            // appears in exactly one group, so the order of the cases does not change the result.
            switch (pt) {
                // The NTFS result from 0x07/0x27/0x87 and from 0xC7 is checked again by the
                // caller. It reads the partition's boot sector and may switch the result to ExFAT.
                case 0x07 or 0x27 or 0x87:
                    partitionType = FileSystemType.NTFS;
                    break;
                case 0x01 or 0x11:
                    partitionType = FileSystemType.FAT.FAT12;
                    break;
                case 0x04 or 0x14 or 0x06 or 0x16 or 0x24:
                case 0x86 or 0x1E or 0x90 or 0x92 or 0x9A or 0xDE:
                    partitionType = FileSystemType.FAT.FAT16;
                    break;
                case 0x0B or 0x0C or 0x1B or 0x1C or 0x8B or 0x8C:
                case 0x97 or 0x98:
                case 0xDD or 0xEF:
                    partitionType = FileSystemType.FAT.FAT32;
                    break;
                // As with the GPT Linux GUID, EXT2 only marks a Linux entry so that the caller
                // runs ParseLinuxEntry on it.
                case 0x83:
                    partitionType = FileSystemType.EXT.EXT2;
                    break;
                case 0x8e:
                    partitionType = FileSystemType.LVM;
                    break;
                case 0x42:
                    partitionType = FileSystemType.UtilityPartition.DynamicExtended;
                    break;
                case 0xAF:
                    partitionType = FileSystemType.HFS.HFSOld;
                    break;
                case 0xC7:
                    partitionType = FileSystemType.NTFS;
                    break;
            }
        }

        /// <summary>
        /// Enumerates the entries recursively. 1 Level. Extended partitions are traversed for each extended partition entry
        /// </summary>
        /// <param name="diskSpace">the disk to read its partition table</param>
        /// <param name="absoluteMbrSector">the sector to read cotaining the MBR table (This is recursive so this sector needs to be specified) if not specified the default MBR sector 0 will be used</param>
        /// <param name="extendedBaseSector">the base sector for extended partition adressing</param>
        /// <returns>enumerates the partition entries</returns>
        private static IEnumerable<PartitionInfo> __EnumPartitionsRecursive(IClusterSpace diskSpace, long absoluteMbrSector, long extendedBaseSector, PartitionAddressScheme addressScheme)
        {
            // One cluster is read as one sector. The table at absoluteMbrSector is parsed from the
            // cluster's bytes.
            Segment sector = new Segment(diskSpace.ClusterSize);
            diskSpace.ReadClusters((ulong)absoluteMbrSector, 1, sector);
            MBR mbr = new MBR(sector);

            // An invalid signature at any level simply ends that branch of the walk with no
            // entries and no error. This differs from __EnumPartitionTableOccupiedSectors, which
            // throws.
            if (mbr.IsValidMBR()) { // Valid MBR
                // Walks all four slots, except where the protective GPT entry below breaks out
                // early. Extended entries are yielded before their nested contents, so the output
                // is in disk-table order, depth first.
                for (int cMBREntry = 0; cMBREntry < 4; cMBREntry++) {
                    MBR.SPartitionEntry mbrEntry = mbr.Entries[cMBREntry];

                    // Logical / Extended partition
                    if (mbrEntry.partition_type == MBR.PARTITION_EXTENDED) {
                        // At the top level, the extended entry is relative to the current table,
                        // and its start becomes the base for all nested links. Example: an
                        // extended entry with starting_sector 2048 in the MBR at 0 yields sector
                        // 2048 and recurses into the table at 2048 with base 2048.
                        if (addressScheme == PartitionAddressScheme.PasStandard) {
                            PartitionInfo info = new PartitionInfo();
                            info.StartingSector = absoluteMbrSector + mbrEntry.starting_sector;
                            info.RealStartingSector = info.StartingSector;
                            info.SectorCount = mbrEntry.sectors_count;
                            info.PartitionType = FileSystemType.ExtendedPartition;
                            yield return info;
                            // Passes mbrEntry.starting_sector as the base. This equals the
                            // absolute start only because the top-level walk begins with
                            // absoluteMbrSector 0.
                            foreach (PartitionInfo subEntry in __EnumPartitionsRecursive(diskSpace, info.StartingSector, mbrEntry.starting_sector, PartitionAddressScheme.Pas0F))
                                yield return subEntry; 
                        } else {
                            PartitionInfo info = new PartitionInfo();
                            // Inside an extended chain, a link to the next table is relative to
                            // the outermost extended base, not to the current table. Example: base
                            // 2048, link starting_sector 100000 gives the next table at 102048,
                            // and the base stays 2048 for the rest of the chain.
                            info.StartingSector = extendedBaseSector + mbrEntry.starting_sector;
                            info.RealStartingSector = info.StartingSector;
                            info.SectorCount = mbrEntry.sectors_count;
                            info.PartitionType = FileSystemType.ExtendedPartition;
                            yield return info;
                            foreach (PartitionInfo subEntry in __EnumPartitionsRecursive(diskSpace, extendedBaseSector + mbrEntry.starting_sector, extendedBaseSector, addressScheme))
                                yield return subEntry;
                        }
                    }
                    // MBR Extended Partition
                    else if (mbrEntry.partition_type == MBR.PARTITION_XINT13_EXTENDED) {
                        // This extended type is always resolved against the current table's
                        // sector. It starts a new chain whose base is its own absolute start,
                        // whatever the scheme of the caller.
                        PartitionInfo info = new PartitionInfo();
                        info.SectorCount = mbrEntry.sectors_count;
                        info.PartitionType = FileSystemType.ExtendedPartition;
                        info.StartingSector = absoluteMbrSector + mbrEntry.starting_sector;
                        info.RealStartingSector = info.StartingSector;
                        yield return info;
                        foreach (PartitionInfo subEntry in __EnumPartitionsRecursive(diskSpace, absoluteMbrSector + mbrEntry.starting_sector, absoluteMbrSector + mbrEntry.starting_sector, PartitionAddressScheme.Pas0F))
                            yield return subEntry;
                    } else if (mbrEntry.partition_type == 0xEE) { // GPT-PMBR
                        // A protective entry means the disk is GPT. If reading the GPT in
                        // diskSpace's own cluster size finds no entries, the read is retried
                        // through a view with a multiplier of 8. The addresses it returns are
                        // scaled back by 8, so they stay in diskSpace's units.
                        var entries = ReadGPT(diskSpace);
                        if (entries.Count <= 0) {
                            // Check for 4Kn drives
                            entries = ReadGPT(new Pooling.ClusterMultiplier(diskSpace, 8)).Select(x => ConvertMultiplierGPTEntry(x, 8)).ToList();
                        }
                        foreach (var i in entries) {
                            yield return i;
                        }
                        // Stops the MBR walk: after a protective entry, the remaining MBR slots
                        // are not reported.
                        break;
                    } else if (mbrEntry.sectors_count > 0x00) {
                        PartitionInfo info = new PartitionInfo();
                        // A data partition inside an extended table is relative to the table that
                        // lists it. Example: the table at 102048 with starting_sector 63 gives
                        // 102111.
                        info.StartingSector = absoluteMbrSector + mbrEntry.starting_sector;
                        info.RealStartingSector = info.StartingSector;
                        info.SectorCount = mbrEntry.sectors_count;
                        __PartitionByte2TypeStatus(mbrEntry.partition_type, out FileSystemType pt);
                        // Reads the first sector of the partition and tries the NTFS validator
                        // first, then the exFAT one. If neither accepts it, pt keeps the NTFS
                        // value from the type byte. tagValue is only a required ref argument here;
                        // its result is not used.
                        if (pt == FileSystemType.NTFS) {
                            Segment partBootSector = new Segment(diskSpace.ClusterSize);
                            diskSpace.ReadClusters((ulong)info.StartingSector, 1, partBootSector);
                            NTFS.NTFSBootSectorValidator validator = new NTFS.NTFSBootSectorValidator();
                            exFAT.ExFATBootSectorValidator exFATValidator = new exFAT.ExFATBootSectorValidator();
                            uint tagValue = 0;
                            // Test whether this is really NTFS (e.g: exFAT can have the same indentifiers as NTFS)
                            if (validator.Validate(partBootSector, null, ref tagValue) !=
                                FSStructureValidator.ValidationResults.NotThisStructure) {
                                pt = FileSystemType.NTFS;
                            } else if (exFATValidator.Validate(partBootSector, null, ref tagValue) !=
                                FSStructureValidator.ValidationResults.NotThisStructure) {
                                pt = FileSystemType.ExFAT;
                            }
                        } else if (pt is FileSystemType.EXT) {
                            // ParseLinuxEntry sets info.RealStartingSector itself, depending on
                            // which structure it finds.
                            pt = ParseLinuxEntry(diskSpace, (ulong)info.StartingSector, ref info);
                        } else if (pt is FileSystemType.HFS) {
                            try {
                                Segment partBootSector = new Segment(diskSpace.ClusterSize);
                                // The volume header is looked for two sectors into the partition.
                                // On a match, RealStartingSector moves to it. Without a match, pt
                                // stays HFSOld from the type byte. Any read or parse exception
                                // turns the type into Unknown, and the partition is still
                                // reported.
                                diskSpace.ReadClusters((ulong)info.StartingSector + 2, 1, partBootSector);
                                if (HFS.HfsVolumeHeader.IsHFSVolumeHeader(partBootSector) ||
                                    HFS.HfsVolumeHeader.IsHFSPlusVolumeHeader(partBootSector)) {
                                    pt = HFS.HfsVolumeHeader.GetPartitionType(partBootSector);
                                    info.RealStartingSector += 2;
                                } 
                            } catch {
                                pt = FileSystemType.Unknown;
                            }
                        } else if (pt == FileSystemType.LVM) {
                            // The LVM header may not be at the partition start. RealStartingSector
                            // takes the absolute sector that was found, and a partition without a
                            // header is demoted to Unknown.
                            ulong? lvmHeaderSector = LVM.LVMContainerBootSector.FindBootSectorLBA(diskSpace, (ulong)info.StartingSector);
                            if (lvmHeaderSector.HasValue) {
                                pt = FileSystemType.LVM;
                                info.RealStartingSector = (long)lvmHeaderSector.Value;
                            } else {
                                pt = FileSystemType.Unknown;
                            }
                        }
                        // Every path reaches this point with RealStartingSector set at least to
                        // StartingSector, so callers can use it directly.
                        info.PartitionType = pt;
                        yield return info;
                    }
                }
            }
        }

        /// <summary>
        /// Convert a pooling address from ClusterMultiplier to the normal address based on the multiplier
        /// </summary>
        /// <param name="info">the partition information to convert</param>
        /// <param name="multiplier">the same multiplier value used for the <see cref="Pooling.ClusterMultiplier"/></param>
        /// <returns></returns>
        private static PartitionInfo ConvertMultiplierGPTEntry(PartitionInfo info, uint multiplier)
        {
            // Scales the three address fields by the multiplier and keeps the label and type.
            // Example: multiplier 8, StartingSector 256, SectorCount 1000 becomes 2048 and 8000.
            PartitionInfo result = info.Clone();
            result.StartingSector = info.StartingSector * multiplier;
            result.SectorCount = info.SectorCount * multiplier;
            result.RealStartingSector = info.RealStartingSector * multiplier;
            return result;
        }

        /// <summary>
        /// Reads the GPT at the start of the specified IClusterSpace.
        /// Can be used to verify if the specified cluster space is using GPT or not
        /// </summary>
        /// <param name="diskSpace">the cluster-space</param>
        /// <returns>the list containing the partition information</returns>
        private static List<PartitionInfo> ReadGPT(IClusterSpace diskSpace)
        {
            // Reads the GPT header from cluster 1. An empty list is the caller's signal that this
            // view of the disk is not GPT, or has no used entries.
            var result = new List<PartitionInfo>();
            Segment sector = new Segment(diskSpace.ClusterSize);
            diskSpace.ReadClusters(1, 1, sector);
            GPT.GPTHeader header = (GPT.GPTHeader)Marshal.PtrToStructure(sector.Data, typeof(GPT.GPTHeader));
            // Each outer iteration reads one cluster of the entry array, so cEntry counts
            // clusters. number_of_partition_entries only bounds the loop from above.
            for (int cEntry = 0; cEntry < header.number_of_partition_entries; cEntry++) {
                bool bEndLoop = false;
                PartitionInfo info = new PartitionInfo();
                FileSystemType pt = FileSystemType.Unknown;
                Segment partitionEntries = new Segment(diskSpace.ClusterSize);
                // Stops once the next entry-array cluster would reach first_usable_lba. The inner
                // loop is skipped for that pass, and the loop break follows.
                if ((header.partition_entries_starting_lba + (ulong)cEntry) >= header.first_usable_lba) {
                    bEndLoop = true;
                } else {
                    diskSpace.ReadClusters(header.partition_entries_starting_lba + (ulong)cEntry, 1, partitionEntries);
                }

                GPT.GPTEntry gptEntry;
                // Raw pointers into the segment's buffer let each entry be marshalled in place.
                // ptEndPtr guards against reading past the one cluster that was loaded.
                long ptBasePtr = (long)partitionEntries.Data;
                long ptEndPtr = ptBasePtr + (long)diskSpace.ClusterSize;
                long entrySize = Marshal.SizeOf(typeof(GPT.GPTEntry));
                // Steps by header.size_of_partition_entry, so entries larger than the marshalled
                // struct are skipped correctly. The count cap is 4 per 512 bytes of cluster: 4 for
                // 512-byte clusters, 32 for 4096. Either the cap or the end-pointer check can end
                // the pass first.
                for (int cPart = 0; cPart < (int)(4 * diskSpace.ClusterSize / 512) && !bEndLoop && ptBasePtr + entrySize <= ptEndPtr; cPart++) {
                    gptEntry = (GPT.GPTEntry)Marshal.PtrToStructure(new IntPtr(ptBasePtr), typeof(GPT.GPTEntry));
                    // Unused slots are skipped but still advance the pointer, so gaps in the array
                    // do not shift later entries.
                    if (gptEntry.type_guid != GPT.GPTTypes.UNUSED_ENTRY) {
                        info = new PartitionInfo();
                        // GPT LBAs are inclusive at both ends. Example: first_lba 2048, last_lba
                        // 4095 gives 2048 sectors.
                        info.SectorCount = (long)(gptEntry.last_lba - gptEntry.first_lba + 1);
                        info.StartingSector = (long)gptEntry.first_lba;

                        // parsing type
                        __PartitionGUID2Type(gptEntry.type_guid, out pt);

                        // parsing label
                        info.Label = Helper.ReplaceInvalidFilenameCharacters(System.Text.Encoding.Unicode.GetString(gptEntry.name).Trim(), "");

                        // These need additional checks
                        if (pt is FileSystemType.HFS) {
                            try {
                                Segment partBootSector = new Segment(diskSpace.ClusterSize);
                                // The HFS header is read two sectors in. Unlike the MBR path,
                                // RealStartingSector moves by 2 whenever this read succeeds,
                                // whether a header was found or not.
                                diskSpace.ReadClusters(gptEntry.first_lba + 2, 1, partBootSector);
                                if (HFS.HfsVolumeHeader.IsHFSVolumeHeader(partBootSector) ||
                                    HFS.HfsVolumeHeader.IsHFSPlusVolumeHeader(partBootSector)) {
                                    pt = HFS.HfsVolumeHeader.GetPartitionType(partBootSector);
                                }
                                info.RealStartingSector = info.StartingSector + 2;
                            } catch {
                                pt = FileSystemType.Unknown;
                            }
                        } else if (pt is FileSystemType.EXT) {
                            // Passes first_lba, which equals info.StartingSector, so the offsets
                            // ParseLinuxEntry adds to either value agree.
                            pt = ParseLinuxEntry(diskSpace, gptEntry.first_lba, ref info);
                        } else if (pt == FileSystemType.LVM) {
                            ulong? lvmHeaderSector = LVM.LVMContainerBootSector.FindBootSectorLBA(diskSpace, gptEntry.first_lba);
                            if (lvmHeaderSector.HasValue) {
                                pt = FileSystemType.LVM;
                                info.RealStartingSector = (long)lvmHeaderSector.Value;
                            } else {
                                pt = FileSystemType.Unknown;
                            }
                        } else {
                            // Types that were not probed start at the table's own address.
                            info.RealStartingSector = info.StartingSector;
                        }
                        info.PartitionType = pt;
                        result.Add(info);
                    }
                    // continue to next entry
                    ptBasePtr += header.size_of_partition_entry;
                }

                if (bEndLoop) {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Parses a Linux extended structure block
        /// </summary>
        /// <param name="diskSpace">the cluster-space</param>
        /// <param name="startSector">the starting sector</param>
        /// <param name="info">partial information containing the current state</param>
        /// <returns></returns>
        private static FileSystemType ParseLinuxEntry(IClusterSpace diskSpace, ulong startSector, ref PartitionInfo info)
        {
            // Probes in a fixed order, and the first match wins: an LVM header, then a BTRFS
            // superblock 128 sectors in, then an Ext superblock 2 sectors in, and finally XFS at
            // the partition's first sector. Changing the order can change the result, since a
            // partition may carry more than one signature.
            FileSystemType pt;
            try {
                Segment partSegment = new Segment(diskSpace.ClusterSize);
                // Read sector 2 of the partition (Superblock sector)
                diskSpace.ReadClusters(startSector + 2, 1, partSegment);
                // The BTRFS superblock is at sector 128 (64 KiB into the partition)
                Segment partSegmentAlt = null;
                // Reads the BTRFS sector only when it lies inside the disk, so a short partition
                // near the end does not fail the read. A null partSegmentAlt makes the BTRFS test
                // be skipped.
                if (diskSpace.ClusterCount > startSector + 128) {
                    partSegmentAlt = new Segment(diskSpace.ClusterSize);
                    diskSpace.ReadClusters(startSector + 128, 1, partSegmentAlt);
                }
                
                // LVM is tested first, and its RealStartingSector is the absolute sector returned,
                // not an offset from StartingSector.
                ulong? lvmHeaderSector = LVM.LVMContainerBootSector.FindBootSectorLBA(diskSpace, startSector);
                if (lvmHeaderSector.HasValue) {
                    pt = FileSystemType.LVM;
                    info.RealStartingSector = (long)lvmHeaderSector.Value;
                } else if (partSegmentAlt != null && BTRFS.DataStructures.BTRFSSuperblock.IsBTRFSSuperBlock(partSegmentAlt)) {
                    pt = FileSystemType.BTRFS;
                    info.RealStartingSector = info.StartingSector + 128;
                } else if (Ext.ExtBootSector.IsExtBootSector(partSegment)) {
                    pt = Ext.ExtBootSector.GetPartitionType(partSegment);
                    info.RealStartingSector = info.StartingSector + 2;
                } else {
                    // Reuses the superblock buffer for the partition's first sector. The earlier
                    // Ext read is no longer needed on this path.
                    diskSpace.ReadClusters(startSector, 1, partSegment);
                    if (XFS.FileSystem.XFSBootSectorValidator.IsXFSBootSector(partSegment)) {
                        pt = FileSystemType.XFS;
                    } else {
                        pt = FileSystemType.Unknown;
                    }
                    info.RealStartingSector = info.StartingSector;
                }
            } catch {
                // Don't handle file systems that cannot be checked in read-mode
                pt = FileSystemType.Unknown;
            }
            // Any exception during the probes gives Unknown. In that case RealStartingSector may
            // keep the value the caller set before.
            return pt;
        }

        /// <summary>
        /// Enumerates the entries in the table
        /// </summary>
        /// <param name="diskSpace">the disk to read its partition table</param>
        /// <returns>enumerates the partition entries</returns>
        public static IEnumerable<PartitionInfo> EnumPartitions(IClusterSpace diskSpace)
        {
            // The walk begins at the MBR in sector 0, with base 0 and the top-level scheme.
            foreach (var entry in __EnumPartitionsRecursive(diskSpace, 0, 0, PartitionAddressScheme.PasStandard))
                yield return entry;
        }

        /// <summary>
        /// Enumerates the cluster indexes that are part of the partition table reserved sectors to be able to ignore them for fragmenters
        /// </summary>
        /// <param name="diskSpace">the IClusterSpace of the entire NetFS instance</param>
        /// <param name="absoluteMbrSector">the sector at which the sector is found (0 for default)</param>
        /// <param name="extendedBaseSector">the base address for extended addressing</param>
        /// <returns></returns>
        private static IEnumerable<ulong> __EnumPartitionTableOccupiedSectors(IClusterSpace diskSpace, uint absoluteMbrSector, uint extendedBaseSector, PartitionAddressScheme addressScheme)
        {
            // Mirrors __EnumPartitionsRecursive's walk, but yields the sector of each nested
            // partition table instead of partition entries. Addresses here are uint.
            Segment sector = new Segment(diskSpace.ClusterSize);
            diskSpace.ReadClusters(absoluteMbrSector, 1, sector);
            MBR mbr = new MBR(sector);

            // Any invalid table, including a nested one, makes the whole enumeration throw at that
            // point. Sectors already yielded stay yielded.
            if (mbr.IsValidMBR()) { // Valid MBR
                for (int cMBREntry = 0; cMBREntry < 4; cMBREntry++) {
                    MBR.SPartitionEntry mbrEntry = mbr.Entries[cMBREntry];

                    // Logical / Extended partition
                    if (mbrEntry.partition_type == MBR.PARTITION_EXTENDED) {
                        if (addressScheme == PartitionAddressScheme.PasStandard) {
                            // The extended entry's start is where the next nested table lives, so
                            // that sector is reported as occupied.
                            yield return absoluteMbrSector + mbrEntry.starting_sector;
                            foreach (var cluster in __EnumPartitionTableOccupiedSectors(diskSpace, absoluteMbrSector + mbrEntry.starting_sector, mbrEntry.starting_sector, PartitionAddressScheme.Pas0F))
                                yield return cluster; 
                        } else {
                            yield return extendedBaseSector + mbrEntry.starting_sector;
                            foreach (var cluster in __EnumPartitionTableOccupiedSectors(diskSpace, extendedBaseSector + mbrEntry.starting_sector, extendedBaseSector, addressScheme))
                                yield return cluster;
                        }
                    } else if (mbrEntry.partition_type == MBR.PARTITION_XINT13_EXTENDED) {
                        yield return absoluteMbrSector + mbrEntry.starting_sector;
                        foreach (var cluster in __EnumPartitionTableOccupiedSectors(diskSpace, absoluteMbrSector + mbrEntry.starting_sector, absoluteMbrSector + mbrEntry.starting_sector, PartitionAddressScheme.Pas0F))
                            yield return cluster;
                    } else if (mbrEntry.partition_type == 0xEE) { // GPT-PMBR
                        
                        // Read the GPT
                        Segment sectors = new Segment(512);
                        // Reads the GPT header from cluster 1 into a 512-byte segment, independent
                        // of diskSpace's cluster size.
                        diskSpace.ReadClusters(1, 1, sectors);
                        var header = (GPT.GPTHeader)Marshal.PtrToStructure(sectors.Data, typeof(GPT.GPTHeader));

                        // basic header plus reserved space
                        for (ulong cLBA = 1; cLBA < 34 && cLBA < header.first_usable_lba; cLBA++) {
                            yield return cLBA;
                        }

                        // basic header plus reserved space at the end + backup GPT
                        for (ulong cLBA = (header.backup_lba > 33 ? header.backup_lba - 33 : 0); cLBA < (header.backup_lba + 34) && cLBA < diskSpace.ClusterCount; cLBA++) {
                            if (cLBA >= header.backup_lba || cLBA > header.last_usable_lba) {
                                yield return cLBA;
                            }
                        }

                        // As in the partition walk, the MBR slots after the protective entry are
                        // not examined.
                        break;
                    }
                }
            } else {
                throw new PartitionTableError(Str.Get("PartitionTableError_InvalidMBR_EBR", 0));
            }
        }

        /// <summary>
        /// Enumerate the partition table reserved sectors to be able to ignore them for fragmenters
        /// </summary>
        /// <param name="diskSpace">the IClusterSpace of the entire NetFS instance</param>
        /// <returns></returns>
        public static IEnumerable<ulong> EnumPartitionTableOccupiedSectors(IClusterSpace diskSpace)
        {
            // first 64 sectors are partition table specific
            for (ulong cCluster = 0; cCluster < 64; cCluster++)
                yield return cCluster;

            // enumerate the sectors that are unused but hold partition table entries
            foreach (var cluster in __EnumPartitionTableOccupiedSectors(diskSpace, 0, 0, PartitionAddressScheme.PasStandard)) {
                // Sectors 0 to 63 were already yielded by the first loop. Filtering them here
                // keeps them from appearing twice; larger sectors are passed through in walk
                // order.
                if (cluster > 63) {
                    yield return cluster;
                }
            }
        }
    }
}
