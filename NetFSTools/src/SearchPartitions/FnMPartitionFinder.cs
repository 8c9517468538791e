/*
 * Finds partitions on an IClusterSpace in two ways: by walking the partition table with
 * CheckMbrPartitions, or by reading windows of raw sectors with QuickSearch. Each candidate sector
 * goes through ValidateBootSector, which tests it against a fixed order of boot-sector validators
 * and returns a type, start and size. ValidatePartition then tries to open the matching file
 * system over that range. Results gather in __FoundPartitions, which also drives duplicate checks
 * and is handed to LVMContainer.Create. Progress is kept as a percentage and announced through
 * ProgressUpdated, and BitLocker metadata met on the way collects in BitlockerInfos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Common;
using NetFSTools.APFS;
using NetFSTools.BTRFS;
using NetFSTools.Ext;
using NetFSTools.FAT;
using NetFSTools.HFS;
using NetFSTools.HFS.Utils;
using NetFSTools.LVM;
using NetFSTools.NTFS;
using NetFSTools.XFS.FileSystem;
using NetFSTools.exFAT;

namespace NetFSTools.SearchPartitions
{
    /// <summary>
    /// One instance works over one space, and its found list grows across every call, so a second
    /// scan on the same instance skips entries the first one already stored.
    /// </summary>
    public sealed class FnMPartitionFinder
    {
        /// <summary>
        /// The validators are stateless here and shared by every instance. Each Validate call gets
        /// a fresh tagValue of 0 and a null context.
        /// </summary>
        private static readonly NTFSBootSectorValidator __NtfsSectorValidator = new NTFSBootSectorValidator();
        private static readonly FAT32BootSectorValidator __Fat32BootSectorValidator = new FAT32BootSectorValidator();
        private static readonly FAT16BootSectorValidator __Fat16BootSectorValidator = new FAT16BootSectorValidator();
        private static readonly ExtBootSectorValidator __ExtBootSectorValidator = new ExtBootSectorValidator();
        private static readonly HfsVolumeHeaderValidator __HfsVolumeHeaderValidator = new HfsVolumeHeaderValidator();
        private static readonly ApfsBootSectorValidator __ApfsBootSectorValidator = new ApfsBootSectorValidator();
        private static readonly ExFATBootSectorValidator __ExFatBootSectorValidator = new ExFATBootSectorValidator();
        private static readonly XFSBootSectorValidator __XFSBootSectorValidator = new XFSBootSectorValidator();
        private static readonly BTRFSBootSectorValidator __BTRFSBootSectorValidator = new BTRFSBootSectorValidator();
        private static readonly LVMContainerBootSectorValidator __LVMBootSectorValidator = new LVMContainerBootSectorValidator();

        /// <summary>
        /// Shared result for "nothing recognised", returned by ValidateBootSector on no match, on
        /// abort and on most parse failures. Callers test FSType rather than the reference. Because
        /// the same object goes to every caller, changing its fields would change later results.
        /// </summary>
        private static readonly FnMPartitionInfo __UnknownPartition = new FnMPartitionInfo(FileSystemType.Unknown, 0L, 0L, string.Empty);


        private readonly IPartitionsFinderLog? __Log;
        private readonly IClusterSpace __Space;
        /// <summary>
        /// Percentage set only through NotifyProgress, from 0 up to 100; Progress exposes it cast
        /// to int.
        /// </summary>
        private long __Progress;
        private readonly FnMPartitionsList __FoundPartitions = new FnMPartitionsList();

        /// <summary>
        /// Volume group ids compared with == against each LVM boot sector's VolumeGroup.Id; a match
        /// makes ValidateBootSector report the sector as unknown. It must be filled before a scan
        /// for it to have any effect.
        /// </summary>
        public List<string> IgnoreLVMWithID = new List<string>();
        /// <summary>
        /// Filled by CheckBitlockerSector with one entry for each checked sector where the factory
        /// returned a helper; IsBitlocked only tests whether the list is non-empty.
        /// </summary>
        public List<BitLocker.BitlockerHelper.BitlockerInfo> BitlockerInfos { get; } = new List<BitLocker.BitlockerHelper.BitlockerInfo>();


        /// <summary>
        /// The log is optional, and every use of it is null-conditional, so a null log just
        /// silences messages.
        /// </summary>
        public FnMPartitionFinder(IClusterSpace space, IPartitionsFinderLog? log = null)
        {
            __Space = space;
            __Log = log;
        }

        /// <summary>
        /// Returns the live list itself, so anything a caller adds or removes also changes the
        /// duplicate checks in ValidatePartition and QuickSearch.
        /// </summary>
        public List<FnMPartitionInfo> FoundPartitions
        {
            get { return __FoundPartitions; }
        }


        public int Progress
        {
            get { return (int)__Progress; }
        }

        /// <summary>
        /// Raised synchronously on the scanning thread, both from NotifyProgress and after each
        /// sector that validates in QuickSearch.
        /// </summary>
        public event EventHandler? ProgressUpdated;



        /// <summary>
        /// Walks the table entries from PartitionTable.EnumPartitions. Entries of a supported type
        /// have their first sector read and validated, and the results are stored. Unknown-type
        /// entries are only handed back through unknownPartitions. Utility partitions are stored as
        /// the table gives them. Entries of any other type are only counted for progress.
        /// invalidPartitions receives only APFS entries whose boot sector is not recognised.
        /// </summary>
        public void CheckMbrPartitions(ILongOperationThread longThread, List<PartitionInfo>? invalidPartitions = null, List<PartitionInfo>? unknownPartitions = null)
        {
            __Log?.NewMessage(Str.Get("Log_CheckingMBR"));

            // A single 512-byte buffer, refilled with the first sector of each entry in turn.
            var oneSector = new Segment(512);

            // Sector 0 is checked before the table is read, so a BitLocker header at the start of
            // the space is recorded even when the table turns out to be unreadable.
            CheckBitlockerSector(0);

            int index = 1;
            var partitions = PartitionTable.EnumPartitions(__Space);
            int count = -1; // NOTE: This is lazily evaluated during loop.
            try
            {
                // A table error ends the method at once, before any progress is reported. A read
                // error leaves count at -1, and the loop below then runs without any per-entry
                // progress updates.
                count = partitions.Count();
            }
            catch (PartitionTableError)
            {
                return;
            }
            catch (SpaceIOException)
            { }

            foreach (var partitionInfo in partitions)
            {
                // EXT and HFS are matched with is, so every subtype (EXT2/3/4, HFS+, HFSX, old
                // HFS) qualifies, while FAT is matched only as FAT32 or FAT16, so a FAT12 entry is
                // not in this list.
                if (partitionInfo.PartitionType == FileSystemType.NTFS ||
                    partitionInfo.PartitionType == FileSystemType.FAT.FAT32 ||
                    partitionInfo.PartitionType == FileSystemType.FAT.FAT16 ||
                    partitionInfo.PartitionType is FileSystemType.EXT ||
                    partitionInfo.PartitionType == FileSystemType.APFS ||
                    partitionInfo.PartitionType is FileSystemType.HFS ||
                    partitionInfo.PartitionType == FileSystemType.ExFAT ||
                    partitionInfo.PartitionType == FileSystemType.XFS ||
                    partitionInfo.PartitionType == FileSystemType.BTRFS ||
                    partitionInfo.PartitionType == FileSystemType.LVM)
                {
                    // Abort is checked only for supported entries, and returning here skips the
                    // final NotifyProgress(100).
                    if (longThread.IsAborted)
                        return;

                    // LVM entries get no "verifying" line; they are announced only after
                    // validation, with their boot sector LBA.
                    if (partitionInfo.PartitionType != FileSystemType.LVM)
                    {
                        __Log?.NewMessage(Str.Get("FileRecovery_VerifyingPartition",
                            partitionInfo.StartingSector,
                            partitionInfo.SectorCount));
                    }


                    try
                    {
                        // The sector is read at RealStartingSector, while the BitLocker check and
                        // the messages use StartingSector. On a read failure the entry is logged
                        // as invalid, and continue moves to the next entry without a progress
                        // update.
                        __Space.ReadClusters((ulong)partitionInfo.RealStartingSector, 1, oneSector);
                    }
                    catch (Exception e)
                    {
                        __Log?.NewErrorMessage(e.Message);
                        __Log?.NewErrorMessage(Str.Get("FileRecovery_PartitionXNotValid", partitionInfo.StartingSector));
                        continue;
                    }

                    CheckBitlockerSector((ulong)partitionInfo.StartingSector);

                    // The result can differ from the table entry: its size comes from the boot
                    // sector, and for LVM the start and size come from the LVM metadata.
                    var newPartition = ValidateBootSector(longThread, partitionInfo.RealStartingSector, oneSector, partitionInfo.Label);

                    if (newPartition.FSType != FileSystemType.Unknown)
                    {
                        // In every path of ValidatePartition, Item2 holds exactly one entry. For
                        // APFS and LVM it is a new object built around the container; otherwise it
                        // is newPartition itself, possibly with its start moved.
                        var validationResult = ValidatePartition(longThread, newPartition);

                        if (validationResult.Item1)
                        {
                            if (newPartition.FSType == FileSystemType.LVM)
                                __Log?.NewMessage(Str.Get("FileRecovery_LVMFound", newPartition.CustomBootSectorLBA, newPartition.SectorsCount));
                            else
                                __Log?.NewMessage(Str.Get("FileRecovery_PartitionXValid", partitionInfo.StartingSector));
                            foreach (FnMPartitionInfo fnMPartitionInfo in validationResult.Item2)
                            {
                                __FoundPartitions.Add(fnMPartitionInfo);
                            }
                        }
                        else
                        {
                            __Log?.NewErrorMessage(Str.Get("FileRecovery_PartitionXNotValid", partitionInfo.StartingSector));
                        }
                    }
                    else
                    {
                        // Only APFS entries whose first sector matches no validator are handed
                        // back as invalid; an APFS entry that is recognised but whose container
                        // fails to open is only logged.
                        if (partitionInfo.PartitionType == FileSystemType.APFS)
                        {
                            invalidPartitions?.Add(partitionInfo);
                        }
                        __Log?.NewErrorMessage(Str.Get("FileRecovery_PartitionXNotValid", partitionInfo.StartingSector));
                    }
                }
                else if (partitionInfo.PartitionType == FileSystemType.Unknown)
                {
                    CheckBitlockerSector((ulong)partitionInfo.StartingSector);

                    unknownPartitions?.Add(partitionInfo);
                }
                else if (partitionInfo.PartitionType is FileSystemType.UtilityPartition)
                {
                    // Built from the table values as they are, with no sector read and no
                    // validation, and then added directly.
                    var foundPartition = new FnMPartitionInfo(
                        partitionInfo.PartitionType,
                        partitionInfo.StartingSector,
                        partitionInfo.SectorCount,
                        partitionInfo.Label
                    );
                    __Log?.NewMessage(Str.Get("FileRecovery_PartitionXValid", partitionInfo.StartingSector));

                    __FoundPartitions.Add(foundPartition);
                }

                // Reported after every entry, including skipped types; with 3 entries the updates
                // are 33, 66 and 100.
                if (count != -1)
                    NotifyProgress((int)((double)index / count * 100));
                index++;
            }

            NotifyProgress(100);
        }

        public bool IsBitlocked => BitlockerInfos.Any();

        /// <summary>
        /// The factory returns null when the sector holds no BitLocker data, and the method then
        /// adds nothing. Any exception is written to the file log and swallowed, so a failure only
        /// leaves BitlockerInfos unchanged. The flag passed to GetVolumeGUIDInfo is true only for a
        /// BitlockerWindows7PHelper whose __BitlockerVersion equals "2.0".
        /// </summary>
        public void CheckBitlockerSector(ulong startingSector)
        {
            try
            {
                var bitLocker = BitLocker.BitlockerHelperFactory.GetBitlockerHelper(__Space, startingSector);
                if (bitLocker is null)
                    return;

                var tryForceDislockUsingKeyStream = bitLocker is BitLocker.BitlockerWindows7PHelper && bitLocker.__BitlockerVersion == "2.0";
                BitlockerInfos.Add(bitLocker.GetVolumeGUIDInfo(tryForceDislockUsingKeyStream));
            }
            catch (Exception e)
            {
                Logger.FileLogger.Write(e);
            }
        }

        /// <summary>
        /// Entries match when type, start, size and VolumeIndex agree; label, UseCustomBootSector
        /// and CustomBootSectorLBA are not compared.
        /// </summary>
        public bool IsPartitionEquals(FnMPartitionInfo info1, FnMPartitionInfo info2)
        {
            return info1.FSType == info2.FSType &&
                   info1.StartSector == info2.StartSector &&
                   info1.SectorsCount == info2.SectorsCount &&
                   info1.VolumeIndex == info2.VolumeIndex;
        }

        public FinderStatus QuickSearch(ILongOperationThread longThread, long startingSector, uint maxBlockCount,
            uint sectorSize)
        {
            return QuickSearchInternal(longThread, startingSector, maxBlockCount, sectorSize);
        }

        /// <summary>
        /// Reads a window of sectors from startingSector and tests each 512-byte slice as a boot
        /// sector. Every partition found is queued, and each later pass jumps to the sector just
        /// past the partition taken from the queue, so the scan follows partitions end to end
        /// rather than reading every sector. It returns OK once the end of the space is reached,
        /// Cancelled on abort, and NeedMoreScan after a read failure or once a window brings
        /// nothing new with the queue empty.
        /// </summary>
        private FinderStatus QuickSearchInternal(ILongOperationThread longThread, long startingSector, uint maxBlockCount,
            uint sectorSize)
        {
            // Allocated once and reused for every window; it holds maxBlockCount sectors of
            // sectorSize bytes.
            var buf = new Segment(sectorSize * maxBlockCount);

            __Log?.NewMessage(Str.Get("FileRecovery_QuickScanPartitions"));

            var sector = startingSector;

            var queue = new Queue<FnMPartitionInfo>();

            while (true)
            {
                if (queue.Count > 0)
                {
                    var part = queue.Dequeue();


                    // The next window starts just past the partition: start 2048 with 204800
                    // sectors gives sector 206848.
                    sector = part.StartSector + part.SectorsCount;


                    // The sector just past an NTFS volume's counted sectors can hold a copy of its
                    // boot sector. When that sector parses as NTFS and its serial number equals
                    // that of the volume's own first sector, it is stepped over so the copy is not
                    // found as a second partition.
                    if (part.FSType == FileSystemType.NTFS && (ulong)sector < __Space.ClusterCount)
                    {
                        try
                        {
                            var sectorBuffer = new Segment(512);
                            __Space.ReadClusters((ulong)sector, 1, sectorBuffer);

                            if (NTFSBootSector.IsNTFSBootSector(sectorBuffer))
                            {
                                var partAfter = new NTFSBootSector(sectorBuffer);

                                // The same buffer is refilled with the partition's own first
                                // sector for the comparison.
                                __Space.ReadClusters((ulong)part.StartSector, 1, sectorBuffer);
                                var bootSector = new NTFSBootSector(sectorBuffer);

                                if (partAfter.VolumeSerialNumber == bootSector.VolumeSerialNumber)
                                {
                                    sector++;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            __Log?.NewErrorMessage(e.Message);
                            // continue goes back to the loop top, which dequeues the next
                            // partition or, with the queue empty, scans from the sector already
                            // set above.
                            continue;
                        }
                    }
                }

                if (longThread.IsAborted)
                {
                    return FinderStatus.Cancelled;
                }

                // Progress is the window start as a share of the space: sector 500 of 1000 gives
                // 50.
                NotifyProgress((long)((ulong)(sector * 100) / __Space.ClusterCount));

                if (sector >= (long)__Space.ClusterCount)
                {
                    return FinderStatus.OK;
                }

                // Shrinks the last window to the sectors left: with 1000 sectors, a start of 990
                // and a count of 16, the count becomes 10. The reduced count then stays in effect
                // for later windows.
                if (sector + (long)maxBlockCount >= (long)__Space.ClusterCount)
                {
                    maxBlockCount = ((uint)__Space.ClusterCount - (uint)sector);
                }

                try
                {
                    __Space.ReadClusters((ulong)sector, maxBlockCount, buf);
                }
                catch (Exception e)
                {
                    LogException(longThread, e);
                    return FinderStatus.NeedMoreScan;
                }

                // Cleared only when a validated entry is in the found list after Add, which also
                // queues it for a jump past its end.
                var nothingNewFound = true;

                for (int s = 0; s < (long)maxBlockCount; s++)
                {
                    if (longThread.IsAborted)
                    {
                        return FinderStatus.Cancelled;
                    }

                    // Slices are taken every 512 bytes from the start of the buffer, whatever
                    // sectorSize is.
                    Segment oneSector = buf.Slice((uint)(s * 512), 512);

                    // sector + s is the absolute sector of this slice, and it becomes the
                    // candidate's start, minus 2 or 128 for types whose header sits inside the
                    // volume.
                    var validationResult = ValidatePartitionBootSector(oneSector, sector + s, longThread);

                    // Null means the slice is not a recognised boot sector or the found list rules
                    // it out, and nothing is queued.
                    if (validationResult is null)
                        continue;

                    if (!validationResult.Item1)
                    {
                        // Candidates that fail validation but have a positive size are still
                        // queued, so a later pass jumps past their claimed range instead of
                        // rescanning it; they do not count as new.
                        validationResult.Item2.Where(p => p.SectorsCount > 0)
                            .ToList()
                            .ForEach(it => queue.Enqueue(it));
                        continue;
                    }

                    // Each entry is queued and counted as new only if the list contains it after
                    // Add.
                    foreach (var fnMPartitionInfo in validationResult.Item2)
                    {
                        __FoundPartitions.Add(fnMPartitionInfo);
                        if (__FoundPartitions.Contains(fnMPartitionInfo))
                        {
                            queue.Enqueue(fnMPartitionInfo);
                            nothingNewFound = false;
                        }
                    }

                    OnProgressUpdated();
                }

                // Stops only when this window gave nothing new and no partition is left to jump
                // past; the scan then ends with NeedMoreScan rather than reading further windows.
                if (nothingNewFound && queue.Count <= 0)
                    break;
            }

            return FinderStatus.NeedMoreScan;
        }

        /// <summary>
        /// Returns whether the candidate holds a file system that opens, together with the entries
        /// to store. An entry already in the found list counts as valid at once, without opening
        /// anything. Otherwise the check depends on FSType, and on success the opened file system
        /// is set on the entry. Types no branch handles, such as FAT12 or Unknown, reach the last
        /// line and are reported invalid.
        /// </summary>
        public Tuple<bool, List<FnMPartitionInfo>> ValidatePartition(ILongOperationThread longThread, FnMPartitionInfo fnMPartitionInfo)
        {
            IFileSystem? validFileSystem = null;
            var returnValue = new List<FnMPartitionInfo> { fnMPartitionInfo };

            if (__FoundPartitions.Any(pi => IsPartitionEquals(pi, fnMPartitionInfo)))
            {
                return Tuple.Create(true, returnValue);
            }

            if (fnMPartitionInfo.FSType == FileSystemType.FAT.FAT16 ||
                fnMPartitionInfo.FSType == FileSystemType.FAT.FAT32)
            {
                if (!ValidateFatPartition(longThread, fnMPartitionInfo, out validFileSystem))
                    return Tuple.Create(false, returnValue);

                fnMPartitionInfo.ValidFileSystem = validFileSystem;
                return Tuple.Create(true, returnValue);
            }

            if (fnMPartitionInfo.FSType == FileSystemType.ExFAT)
            {
                if (!ValidateExFatPartition(longThread, fnMPartitionInfo, out validFileSystem))
                    return Tuple.Create(false, returnValue);

                fnMPartitionInfo.ValidFileSystem = validFileSystem;
                return Tuple.Create(true, returnValue);
            }

            if (fnMPartitionInfo.FSType == FileSystemType.XFS)
            {
                if (!ValidateXFSPartition(longThread, fnMPartitionInfo, out validFileSystem))
                    return Tuple.Create(false, returnValue);

                fnMPartitionInfo.ValidFileSystem = validFileSystem;
                return Tuple.Create(true, returnValue);
            }

            if (fnMPartitionInfo.FSType == FileSystemType.NTFS)
            {
                if (ValidateNtfsPartition(longThread, fnMPartitionInfo, out validFileSystem))
                {
                    fnMPartitionInfo.ValidFileSystem = validFileSystem;
                    return Tuple.Create(true, returnValue);
                }

                // Treats the sector that was found as the copy of the boot sector kept just past
                // the end of an NTFS volume. It tries starts that lie SectorsCount plus i sectors
                // earlier and reads the boot sector from the original position. Found at 206848
                // with 204800 sectors, it tries starts 2048 down to 2033.
                for (int i = 0; i < 16; i++)
                {
                    var candidate = new FnMPartitionInfo(
                        FileSystemType.NTFS,
                        fnMPartitionInfo.StartSector - fnMPartitionInfo.SectorsCount - i,
                        fnMPartitionInfo.SectorsCount,
                        fnMPartitionInfo.PartitionLabel)
                    {
                        UseCustomBootSector = true,
                        CustomBootSectorLBA = fnMPartitionInfo.StartSector
                    };
                    if (ValidateNtfsPartition(longThread, candidate, out validFileSystem))
                    {
                        // The input entry is updated in place, so the object already in
                        // returnValue leaves with the corrected start.
                        fnMPartitionInfo.StartSector = candidate.StartSector;
                        fnMPartitionInfo.SectorsCount = candidate.SectorsCount;
                        fnMPartitionInfo.UseCustomBootSector = true;
                        fnMPartitionInfo.CustomBootSectorLBA = candidate.CustomBootSectorLBA;
                        fnMPartitionInfo.ValidFileSystem = validFileSystem;
                        return Tuple.Create(true, returnValue);
                    }
                }
            }
            else if (fnMPartitionInfo.FSType is FileSystemType.EXT)
            {
                if (!ValidateExtPartition(longThread, fnMPartitionInfo, out validFileSystem))
                    return Tuple.Create(false, returnValue);

                fnMPartitionInfo.ValidFileSystem = validFileSystem;
                return Tuple.Create(true, returnValue);
            }
            else if (fnMPartitionInfo.FSType is FileSystemType.HFS)
            {
                if (!ValidateHfsPartition(longThread, fnMPartitionInfo, out validFileSystem))
                    return Tuple.Create(false, returnValue);

                fnMPartitionInfo.ValidFileSystem = validFileSystem;
                return Tuple.Create(true, returnValue);
            }
            else if (fnMPartitionInfo.FSType == FileSystemType.APFS)
            {
                // The container's volumes each get a copy of the entry holding that volume as its
                // file system. A copy that throws is skipped and does not advance index. The
                // copies are wrapped in one entry; a container with no usable volume still counts
                // as valid, as a bare entry of start and size.
                if (!ValidateApfsContainer(longThread, fnMPartitionInfo, out ApfsContainer apfsContainer))
                    return Tuple.Create(false, returnValue);

                var listInfos = new List<FnMPartitionInfo>();
                int index = 0;
                foreach (var volume in apfsContainer.Volumes())
                {
                    try
                    {
                        var vinfo = fnMPartitionInfo.Copy(index);
                        index++;
                        vinfo.ValidFileSystem = volume;
                        listInfos.Add(vinfo);
                    }
                    catch { }
                }

                if (listInfos.Count > 0)
                    return Tuple.Create(true, new List<FnMPartitionInfo> { new FnMPartitionInfo(listInfos.ToArray(), fnMPartitionInfo.PartitionLabel) });

                return Tuple.Create(true, new List<FnMPartitionInfo> { new FnMPartitionInfo(fnMPartitionInfo.StartSector, fnMPartitionInfo.SectorsCount) });
            }
            else if (fnMPartitionInfo.FSType == FileSystemType.BTRFS)
            {
                if (!ValidateBTRFSPartition(longThread, fnMPartitionInfo, out validFileSystem))
                    return Tuple.Create(false, returnValue);

                fnMPartitionInfo.ValidFileSystem = validFileSystem;
                return Tuple.Create(true, returnValue);
            }
            else if (fnMPartitionInfo.FSType == FileSystemType.LVM)
            {
                if (!ValidateLVMPartition(longThread, fnMPartitionInfo, out LVMContainer? validLVM))
                    return Tuple.Create(false, returnValue);

                if (validLVM == null)
                    return Tuple.Create(true, returnValue); //This LVM is ignored, but it is still considered valid.

                // LVMContainer is copied from the input, which ValidateLVMPartition has just set
                // to validLVM.
                var lvmPartition = new FnMPartitionInfo(validLVM.GetFileSystems(__Log).ToArray(), validLVM.ContainerName,
                    FileSystemType.LVM, fnMPartitionInfo.StartSector, fnMPartitionInfo.SectorsCount, fnMPartitionInfo.CustomBootSectorLBA);
                lvmPartition.StartSector = fnMPartitionInfo.StartSector;
                lvmPartition.SectorsCount = fnMPartitionInfo.SectorsCount;
                lvmPartition.LVMContainer = fnMPartitionInfo.LVMContainer;

                return Tuple.Create(true, new List<FnMPartitionInfo> { lvmPartition });
            }

            return Tuple.Create(false, returnValue);
        }

        /// <summary>
        /// On any failure the out value is left as null, despite its non-nullable type, so callers
        /// must check the return value first.
        /// </summary>
        private bool ValidateApfsContainer(ILongOperationThread longThread, FnMPartitionInfo fnMPartitionInfo, out ApfsContainer container)
        {
            container = null!;

            if (longThread.IsAborted)
                return false;

            if (!CheckPartitionBoundaries(fnMPartitionInfo))
                return false;

            try
            {
                // Create gives null for a container whose superblock can't be read.
                container = ApfsContainer.Create(__Space, (ulong)fnMPartitionInfo.StartSector, (ulong)fnMPartitionInfo.SectorsCount, fnMPartitionInfo.PartitionLabel);
                return container != null;
            }
            catch (Exception e)
            {
                LogException(longThread, e);
            }

            return false;
        }

        /// <summary>
        /// The boundary check rejects bad starts. A range running past the end of the space is cut
        /// to fit and a warning is logged through LogException: with 1000 sectors, start 900 and
        /// size 200, the size becomes 100. Any exception from the FATFileSystem constructor makes
        /// the partition invalid.
        /// </summary>
        private bool ValidateFatPartition(ILongOperationThread longThread, FnMPartitionInfo fnMPartitionInfo, out IFileSystem? validFileSystem)
        {
            validFileSystem = null;

            if (longThread.IsAborted)
                return false;

            if (!CheckPartitionBoundaries(fnMPartitionInfo))
                return false;

            try
            {
                var start = (ulong)fnMPartitionInfo.StartSector;
                var size = (ulong)fnMPartitionInfo.SectorsCount;
                if ((size + start) > __Space.ClusterCount)
                {
                    if (__Space.ClusterCount <= start) return false;
                    LogException(longThread, new Exception(Str.Get("FileRecovery_PartitionOversizedWarning")));
                    size = __Space.ClusterCount - (ulong)fnMPartitionInfo.StartSector;
                }


                validFileSystem = new FATFileSystem(__Space, start, size);
                return true;
            }
            catch (Exception e)
            {
                LogException(longThread, e);
            }

            return false;
        }

        /// <summary>
        /// Same clamp as the FAT check, but the end is summed in signed arithmetic, so a start of
        /// -1 or -2, which the boundary check allows for EXT, does not wrap the sum.
        /// </summary>
        private bool ValidateExtPartition(ILongOperationThread longThread, FnMPartitionInfo fnMPartitionInfo, out IFileSystem? validFileSystem)
        {
            validFileSystem = null;

            if (longThread.IsAborted)
                return false;

            if (!CheckPartitionBoundaries(fnMPartitionInfo))
                return false;

            try
            {
                var start = (ulong)fnMPartitionInfo.StartSector;
                var size = (ulong)fnMPartitionInfo.SectorsCount;
                if (((ulong)((long)size + fnMPartitionInfo.StartSector)) > __Space.ClusterCount)
                {
                    if (__Space.ClusterCount <= (ulong)fnMPartitionInfo.StartSector) return false;
                    LogException(longThread, new Exception(Str.Get("FileRecovery_PartitionOversizedWarning")));
                    size = __Space.ClusterCount - (ulong)fnMPartitionInfo.StartSector;
                }

                validFileSystem = new ExtFileSystem(__Space, start, size);
                return true;
            }
            catch (Exception e)
            {
                LogException(longThread, e);
            }

            return false;
        }

        /// <summary>
        /// Same clamp as the FAT check, with no call to CheckPartitionBoundaries; validity rests on
        /// whether HfsFileSystem can be constructed over the range.
        /// </summary>
        private bool ValidateHfsPartition(ILongOperationThread longThread, FnMPartitionInfo fnMPartitionInfo, out IFileSystem? validFileSystem)
        {
            validFileSystem = null;
            if (longThread.IsAborted)
                return false;

            try
            {
                var start = (ulong)fnMPartitionInfo.StartSector;
                var size = (ulong)fnMPartitionInfo.SectorsCount;
                if ((size + start) > __Space.ClusterCount)
                {
                    if (__Space.ClusterCount <= start) return false;
                    LogException(longThread, new Exception(Str.Get("FileRecovery_PartitionOversizedWarning")));
                    size = __Space.ClusterCount - start;
                }

                validFileSystem = new HfsFileSystem(__Space, start, size);
                return true;
            }
            catch (Exception e)
            {
                LogException(longThread, e);
            }

            return false;
        }

        /// <summary>
        /// Same clamp as the FAT check, without CheckPartitionBoundaries; exFATFileSystem
        /// construction decides validity.
        /// </summary>
        private bool ValidateExFatPartition(ILongOperationThread longThread, FnMPartitionInfo fnMPartitionInfo, out IFileSystem? validFileSystem)
        {
            validFileSystem = null;
            if (longThread.IsAborted)
                return false;

            try
            {
                var start = (ulong)fnMPartitionInfo.StartSector;
                var size = (ulong)fnMPartitionInfo.SectorsCount;
                if ((size + start) > __Space.ClusterCount)
                {
                    if (__Space.ClusterCount <= start) return false;
                    LogException(longThread, new Exception(Str.Get("FileRecovery_PartitionOversizedWarning")));

                    size = __Space.ClusterCount - start;
                }

                validFileSystem = new exFATFileSystem(__Space, start, size);
                return true;
            }
            catch (Exception e)
            {
                LogException(longThread, e);
            }

            return false;
        }

        /// <summary>
        /// Same clamp as the FAT check, without CheckPartitionBoundaries; XFSFileSystem
        /// construction decides validity.
        /// </summary>
        private bool ValidateXFSPartition(ILongOperationThread longThread, FnMPartitionInfo fnMPartitionInfo, out IFileSystem? validFileSystem)
        {
            validFileSystem = null;
            if (longThread.IsAborted)
                return false;

            try
            {
                var size = (ulong)fnMPartitionInfo.SectorsCount;
                var start = (ulong)fnMPartitionInfo.StartSector;
                if ((size + start) > __Space.ClusterCount)
                {
                    if (__Space.ClusterCount <= start) return false;
                    LogException(longThread, new Exception(Str.Get("FileRecovery_PartitionOversizedWarning")));

                    size = __Space.ClusterCount - start;
                }

                validFileSystem = new XFSFileSystem(__Space, start, size);
                return true;
            }
            catch (Exception e)
            {
                LogException(longThread, e);
            }

            return false;
        }

        /// <summary>
        /// Same clamp as the FAT check, without CheckPartitionBoundaries; BTRFSFileSystem
        /// construction decides validity.
        /// </summary>
        private bool ValidateBTRFSPartition(ILongOperationThread longThread, FnMPartitionInfo fnMPartitionInfo, out IFileSystem? validFileSystem)
        {
            validFileSystem = null;
            if (longThread.IsAborted)
                return false;

            try
            {
                var size = (ulong)fnMPartitionInfo.SectorsCount;
                var start = (ulong)fnMPartitionInfo.StartSector;
                if ((size + start) > __Space.ClusterCount)
                {
                    if (__Space.ClusterCount <= start) return false;
                    LogException(longThread, new Exception(Str.Get("FileRecovery_PartitionOversizedWarning")));

                    size = __Space.ClusterCount - start;
                }

                validFileSystem = new BTRFSFileSystem(__Space, start, size);
                return true;
            }
            catch (Exception e)
            {
                LogException(longThread, e);
            }

            return false;
        }

        /// <summary>
        /// An oversize range is only logged, and the size is not reduced. LVMContainer.Create gets
        /// the entry and the found list. Its result is stored on the entry and returned even when
        /// null, which ValidatePartition treats as a valid but ignored container.
        /// </summary>
        private bool ValidateLVMPartition(ILongOperationThread longThread, FnMPartitionInfo fnMPartitionInfo, out LVMContainer? container)
        {
            container = null;
            if (longThread.IsAborted)
                return false;

            try
            {
                var size = fnMPartitionInfo.SectorsCount;
                var start = (ulong)fnMPartitionInfo.StartSector;
                if (((ulong)(size + (long)start)) > __Space.ClusterCount)
                {
                    if (__Space.ClusterCount <= start) return false;
                    LogException(longThread, new Exception(Str.Get("FileRecovery_PartitionOversizedWarning")));
                }

                container = LVMContainer.Create(__Space, fnMPartitionInfo, __FoundPartitions);
                fnMPartitionInfo.LVMContainer = container;
                return true;
            }
            catch (Exception e)
            {
                LogException(longThread, e);
            }

            return false;
        }

        /// <summary>
        /// Without a custom boot sector, the file system is opened from the range and the label.
        /// With one, the 512 bytes at CustomBootSectorLBA are read and passed in place of the
        /// label, which is how the backup-copy candidates from ValidatePartition are opened.
        /// </summary>
        private bool ValidateNtfsPartition(ILongOperationThread longThread, FnMPartitionInfo fnMPartitionInfo, out IFileSystem? validFileSystem)
        {
            validFileSystem = null;
            if (longThread.IsAborted)
                return false;

            if (!CheckPartitionBoundaries(fnMPartitionInfo))
                return false;

            try
            {
                var start = (ulong)fnMPartitionInfo.StartSector;
                var size = (ulong)fnMPartitionInfo.SectorsCount;
                if ((size + start) > __Space.ClusterCount)
                {
                    if (__Space.ClusterCount <= (ulong)fnMPartitionInfo.StartSector) return false;
                    LogException(longThread, new Exception(Str.Get("FileRecovery_PartitionOversizedWarning")));

                    size = __Space.ClusterCount - start;
                }


                if (!fnMPartitionInfo.UseCustomBootSector)
                {
                    validFileSystem = new NtfsFileSystem(__Space, start, size, fnMPartitionInfo.PartitionLabel);
                    return true;
                }

                var oneSector = new Segment(512);

                try
                {
                    __Space.ReadClusters((ulong)fnMPartitionInfo.CustomBootSectorLBA, 1, oneSector);
                }
                catch (Exception e)
                {
                    LogException(longThread, e);
                    return false;
                }

                validFileSystem = new NtfsFileSystem(__Space, start, size, oneSector);
                return true;
            }
            catch (Exception e)
            {
                LogException(longThread, e);
            }

            return false;
        }

        /// <summary>
        /// Nothing is logged once the operation is aborted. Only the first line of the message is
        /// logged, with the NTFSException prefix removed: "NetFSTools.NTFSException: bad
        /// record\nmore" is logged as " bad record".
        /// </summary>
        private void LogException(ILongOperationThread longThread, Exception e)
        {
            if (longThread.IsAborted)
                return;

            var msg = e.Message.Split('\n', '\r');

            if (msg[0].Contains("NetFSTools.NTFSException:"))
            {
                msg[0] = msg[0].Replace("NetFSTools.NTFSException:", "");
            }

            if (msg.Length > 0)
            {
                __Log?.NewErrorMessage(msg[0]);
            }
        }

        /// <summary>
        /// A negative start passes only for EXT or HFS, and only as -1 or -2, which is what
        /// ValidateBootSector produces for a header found at sector 1 or 0. A start at or beyond
        /// the end of the space fails. An end beyond the space is only logged, because the callers
        /// clamp the size. A custom boot sector outside the space fails, as does a size of 0, which
        /// is written only to the file log.
        /// </summary>
        private bool CheckPartitionBoundaries(FnMPartitionInfo fnMPartitionInfo)
        {
            if (fnMPartitionInfo.StartSector < 0)
            {
                if (fnMPartitionInfo.FSType is not (FileSystemType.EXT or FileSystemType.HFS))
                    return false;

                if (fnMPartitionInfo.StartSector != -1 && fnMPartitionInfo.StartSector != -2)
                    return false;
            }

            if (fnMPartitionInfo.StartSector > 0 && (ulong)fnMPartitionInfo.StartSector >= __Space.ClusterCount)
            {
                __Log?.NewErrorMessage(Str.Get("FileRecovery_StartingSectorsOutOfDisk",
                    fnMPartitionInfo.StartSector));
                return false;
            }

            // The sum is taken in signed arithmetic first, so a start of -2 with 100 sectors is
            // compared as 98.
            if ((ulong)(fnMPartitionInfo.StartSector + fnMPartitionInfo.SectorsCount) > __Space.ClusterCount)
            {
                __Log?.NewErrorMessage(
                    Str.Get("FileRecovery_SectorsOutOfDisk", fnMPartitionInfo.StartSector,
                                fnMPartitionInfo.StartSector + fnMPartitionInfo.SectorsCount)
                );
            }

            if (fnMPartitionInfo.UseCustomBootSector)
            {
                if (fnMPartitionInfo.CustomBootSectorLBA < 0 ||
                    ((ulong)fnMPartitionInfo.CustomBootSectorLBA) >= __Space.ClusterCount)
                {
                    __Log?.NewErrorMessage(Str.Get("FileRecovery_SectorOutOfDisk",
                        fnMPartitionInfo.CustomBootSectorLBA));
                    return false;
                }
            }

            if (fnMPartitionInfo.SectorsCount == 0)
            {
                Logger.FileLogger.Write($"Partition (Label: {fnMPartitionInfo.PartitionLabel}, StartSector: {fnMPartitionInfo.StartSector}) has 0 sectors");
                return false;
            }

            return true;
        }

        private void OnProgressUpdated()
        {
            ProgressUpdated?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// Tests run in a fixed order: LVM, then APFS, NTFS, exFAT, FAT32 or FAT16, then EXT, HFS
        /// and XFS, and BTRFS last. The first match decides the type, start and size. The sector
        /// must already hold the data at sectorStart. An LVM parse failure falls through to the
        /// later tests, while other failures end with the unknown result. The same tagValue
        /// variable is passed by ref to each validator in turn.
        /// </summary>
        public unsafe FnMPartitionInfo ValidateBootSector(ILongOperationThread longThread, long sectorStart,
            Segment oneSector, string label = "")
        {
            if (longThread == null)
                throw new ArgumentNullException(nameof(longThread));

            if (oneSector == null)
                throw new ArgumentNullException(nameof(oneSector));

            //This method has to validate all the boot sector formats supported. Editing this for new creation, please always
            //add the format to the last place

            var tagValue = (uint)0;

            if (__LVMBootSectorValidator.Validate(oneSector, null, ref tagValue) != default)
            {
                if (longThread.IsAborted)
                    return __UnknownPartition;

                try
                {
                    var lvmBootSector = LVMContainerBootSector.Create(__Space, (ulong)sectorStart, label);
                    if (IgnoreLVMWithID.Any(it => it == lvmBootSector.VolumeGroup!.Id))
                        return __UnknownPartition;
                    return new FnMPartitionInfo(FileSystemType.LVM, (long)lvmBootSector.StartSector, (long)lvmBootSector.SectorCount, label)
                    {
                        UseCustomBootSector = true,
                        CustomBootSectorLBA = (long)lvmBootSector.BootSectorLBA
                    };
                }
                catch (Exception e)
                {
                    LogException(longThread, e);
                }
            }

            if (__ApfsBootSectorValidator.Validate(oneSector, null, ref tagValue) != default)
            {
                // The field after the block header is skipped, then the block size (uint) and
                // block count (ulong) are read; the size in 512-byte sectors is their product over
                // 512, so 4096 × 1000 gives 8000.
                var offset = sizeof(NetFSTools.APFS.DataStructures.Native.APFS_BlockHeader) + 4;

                var blockSize = Marshal.PtrToStructure<uint>(oneSector.Data + offset);
                var blockCount = Marshal.PtrToStructure<ulong>(oneSector.Data + offset + 4);

                return new FnMPartitionInfo(FileSystemType.APFS, sectorStart, (long)(blockSize * blockCount / 512), label);
            }
            else if (__NtfsSectorValidator.Validate(oneSector, null, ref tagValue) != default)
            {
                if (longThread.IsAborted)
                    return __UnknownPartition;

                try
                {
                    var volume = new NTFSBootSector(oneSector);
                    return new FnMPartitionInfo(FileSystemType.NTFS, sectorStart, (long)volume.NumberOfSectors, label);
                }
                catch (Exception e)
                {
                    LogException(longThread, e);
                }
            }
            else if (__ExFatBootSectorValidator.Validate(oneSector, null, ref tagValue) != default)
            {
                if (longThread.IsAborted)
                    return __UnknownPartition;

                try
                {
                    var bootSector =
                        (ExFATBootSector)Marshal.PtrToStructure(oneSector.Data, typeof(ExFATBootSector))!;

                    return new FnMPartitionInfo(FileSystemType.ExFAT, sectorStart, (long)bootSector.sectorCount,
                        label);
                }
                catch (Exception e)
                {
                    LogException(longThread, e);
                }
            }
            else if (__Fat32BootSectorValidator.Validate(oneSector, null, ref tagValue) != default || __Fat16BootSectorValidator.Validate(oneSector, null, ref tagValue) != default)
            {
                if (longThread.IsAborted)
                    return __UnknownPartition;

                try
                {
                    var fatSector = FATBootSector.CreateFATBootSector(oneSector);
                    fatSector.Initialize();
                    FileSystemType fileSystemType = FileSystemType.Unknown;
                    // A FAT type outside the three cases leaves the entry as Unknown, with the
                    // sector's own size.
                    switch (fatSector.FATType)
                    {
                        case FATType.FAT12:
                            fileSystemType = FileSystemType.FAT.FAT12;
                            break;
                        case FATType.FAT16:
                            fileSystemType = FileSystemType.FAT.FAT16;
                            break;
                        case FATType.FAT32:
                            fileSystemType = FileSystemType.FAT.FAT32;
                            break;
                    }

                    return new FnMPartitionInfo(fileSystemType, sectorStart, fatSector.NumberOfSectors, label);
                }
                catch (Exception e)
                {
                    LogException(longThread, e);
                }
            }
            else
            {
                // Ext and HFS keep their header 1024 bytes into the volume, so the partition
                // starts two sectors earlier: a header at sector 2050 gives a start of 2048. The
                // guard keeps sectorStart below ClusterCount - 2 before these tests are made.
                if ((ulong)sectorStart < __Space.ClusterCount - 2)
                {
                    if (__ExtBootSectorValidator.Validate(oneSector, null, ref tagValue) != default)
                    {
                        if (longThread.IsAborted)
                            return __UnknownPartition;

                        try
                        {
                            var extFs = new ExtBootSector(oneSector);
                            FileSystemType fileSystemType;
                            switch (extFs.ExtType)
                            {
                                case ExtType.Ext2:
                                    fileSystemType = FileSystemType.EXT.EXT2;
                                    break;

                                case ExtType.Ext3:
                                    fileSystemType = FileSystemType.EXT.EXT3;
                                    break;

                                case ExtType.Ext4:
                                    fileSystemType = FileSystemType.EXT.EXT4;
                                    break;
                                default:
                                    fileSystemType = FileSystemType.Unknown;
                                    break;
                            }

                            // An ExtType outside Ext2/3/4 still returns an entry, typed Unknown,
                            // which callers then treat as not found.
                            return new FnMPartitionInfo(fileSystemType, sectorStart - 2, extFs.NumberOfSectors, label);
                        }
                        catch (Exception e)
                        {
                            LogException(longThread, e);
                        }

                        return __UnknownPartition;
                    }
                    else if (__HfsVolumeHeaderValidator.Validate(oneSector, null, ref tagValue) != default)
                    {
                        if (longThread.IsAborted)
                            return __UnknownPartition;

                        try
                        {
                            var hfsVolume = new HfsVolumeHeader(oneSector);
                            FileSystemType fileSystemType = FileSystemType.Unknown;
                            switch (hfsVolume.HFSType)
                            {
                                case HfsType.HfsPlus:
                                    fileSystemType = FileSystemType.HFS.HFSPlus;
                                    break;

                                case HfsType.Hfsx:
                                    fileSystemType = FileSystemType.HFS.HFSX;
                                    break;

                                case HfsType.Hfs:
                                    fileSystemType = FileSystemType.HFS.HFSOld;
                                    break;
                            }

                            return new FnMPartitionInfo(fileSystemType, sectorStart - 2, hfsVolume.NumberOfSectors,
                                label);
                        }
                        catch (Exception e)
                        {
                            LogException(longThread, e);
                        }

                        return __UnknownPartition;
                    }
                    else if (__XFSBootSectorValidator.Validate(oneSector, null, ref tagValue) != default)
                    {
                        if (longThread.IsAborted)
                            return __UnknownPartition;

                        var sb = (NetFSTools.XFS.XFSSuperblock)CustomMarshaler.PtrToStructure(oneSector, typeof(NetFSTools.XFS.XFSSuperblock));
                        // Size in clusters is DataBlocks times blocks per cluster: 1000 blocks of
                        // 4096 bytes over 512-byte clusters gives 8000. Unlike Ext and HFS, the
                        // start is not shifted.
                        return new FnMPartitionInfo(FileSystemType.XFS, sectorStart, (long)sb.DataBlocks * (long)(sb.BlockSize / __Space.ClusterSize), label);
                    }
                }

                // BTRFS keeps its superblock 64 KiB into the volume, so the start is 128 sectors
                // earlier: a superblock at 2176 gives 2048. This test is reached only when none of
                // the Ext, HFS or XFS validators matched.
                if ((ulong)sectorStart < __Space.ClusterCount - 128)
                {
                    if (__BTRFSBootSectorValidator.Validate(oneSector, null, ref tagValue) != default)
                    {
                        if (longThread.IsAborted)
                            return __UnknownPartition;
                        try
                        {
                            var sb = NetFSTools.BTRFS.DataStructures.BTRFSSuperblock.Create(oneSector);
                            return new FnMPartitionInfo(FileSystemType.BTRFS, sectorStart - 128, (long)sb.SectorCount, label);
                        }
                        catch (Exception e)
                        {
                            LogException(longThread, e);
                        }
                    }
                }
            }

            return __UnknownPartition;
        }


        private void NotifyProgress(long p)
        {
            __Progress = p;
            OnProgressUpdated();
        }

        /// <summary>
        /// Runs one scanned sector through boot-sector and partition validation and logs each step.
        /// It returns null for an unknown sector or one the found list rules out, and false with
        /// the entries when the file system does not open, so QuickSearch can still jump past them.
        /// A validated entry with size 0 throws, and the exception leaves QuickSearch uncaught.
        /// </summary>
        private Tuple<bool, List<FnMPartitionInfo>>? ValidatePartitionBootSector(Segment oneSector, long sector, ILongOperationThread longThread)
        {
            var partitionInfo = ValidateBootSector(longThread, sector, oneSector);

            if (partitionInfo.FSType == FileSystemType.Unknown ||
                __FoundPartitions.IsExceptionToTheRules(partitionInfo))
                return null;

            if (partitionInfo.FSType != FileSystemType.LVM)
                __Log?.NewMessage(Str.Get("FileRecovery_VerifyingPartition", partitionInfo.PositiveStartSector, partitionInfo.SectorsCount));
            else
                __Log?.NewMessage(Str.Get("FileRecovery_LVMFound", partitionInfo.CustomBootSectorLBA, partitionInfo.SectorsCount));

            var validationResult = ValidatePartition(longThread, partitionInfo);
            if (!validationResult.Item1)
            {
                if (partitionInfo.FSType != FileSystemType.LVM)
                    __Log?.NewErrorMessage(Str.Get("FileRecovery_PartitionXNotValid", partitionInfo.PositiveStartSector));

                return new Tuple<bool, List<FnMPartitionInfo>>(false, validationResult.Item2);
            }

            if (partitionInfo.FSType != FileSystemType.LVM)
                __Log?.NewMessage(Str.Get("FileRecovery_PartitionXValid", partitionInfo.PositiveStartSector));

            // A negative start only comes from an Ext or HFS header at sector 0 or 1, meaning the
            // space lacks the leading sectors of that volume.
            if (partitionInfo.StartSector < 0)
            {
                __Log?.NewMessage(Str.Get("Diagnostics_FileSystems_Group0PaddingMissing", partitionInfo.FSType.ToUIString()));
            }

            if (partitionInfo.SectorsCount == 0)
                throw new Exception("Partition validated but size was not set");

            return validationResult;
        }
    }
}
