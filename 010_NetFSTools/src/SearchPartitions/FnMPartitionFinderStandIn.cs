// Stand-in for src/SearchPartitions/FnMPartitionFinder.cs while SearchPartitions stays out of the build
// (it mounts APFS and BTRFS, which do not compile yet). LVMContainer.GetFileSystems needs the
// finder's QuickSearch: these are the same bodies, reduced to the file systems built (FAT, exFAT,
// NTFS, Ext, HFS, XFS, LVM); the partition-table walk and the BitLocker check are left out.
// Delete this file when FnMPartitionFinder.cs comes in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Common;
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
    public sealed class FnMPartitionFinder
    {
        private static readonly NTFSBootSectorValidator __NtfsSectorValidator = new NTFSBootSectorValidator();
        private static readonly FAT32BootSectorValidator __Fat32BootSectorValidator = new FAT32BootSectorValidator();
        private static readonly FAT16BootSectorValidator __Fat16BootSectorValidator = new FAT16BootSectorValidator();
        private static readonly ExtBootSectorValidator __ExtBootSectorValidator = new ExtBootSectorValidator();
        private static readonly HfsVolumeHeaderValidator __HfsVolumeHeaderValidator = new HfsVolumeHeaderValidator();
        private static readonly ExFATBootSectorValidator __ExFatBootSectorValidator = new ExFATBootSectorValidator();
        private static readonly XFSBootSectorValidator __XFSBootSectorValidator = new XFSBootSectorValidator();
        private static readonly LVMContainerBootSectorValidator __LVMBootSectorValidator = new LVMContainerBootSectorValidator();

        private static readonly FnMPartitionInfo __UnknownPartition = new FnMPartitionInfo(FileSystemType.Unknown, 0L, 0L, string.Empty);

        private readonly IPartitionsFinderLog? __Log;
        private readonly IClusterSpace __Space;
        private long __Progress;
        private readonly FnMPartitionsList __FoundPartitions = new FnMPartitionsList();

        public List<string> IgnoreLVMWithID = new List<string>();

        public FnMPartitionFinder(IClusterSpace space, IPartitionsFinderLog? log = null)
        {
            __Space = space;
            __Log = log;
        }

        public List<FnMPartitionInfo> FoundPartitions
        {
            get { return __FoundPartitions; }
        }

        public int Progress
        {
            get { return (int)__Progress; }
        }

        public event EventHandler? ProgressUpdated;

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

        private FinderStatus QuickSearchInternal(ILongOperationThread longThread, long startingSector, uint maxBlockCount,
            uint sectorSize)
        {
            var buf = new Segment(sectorSize * maxBlockCount);

            __Log?.NewMessage(Str.Get("FileRecovery_QuickScanPartitions"));

            var sector = startingSector;

            var queue = new Queue<FnMPartitionInfo>();

            while (true)
            {
                if (queue.Count > 0)
                {
                    var part = queue.Dequeue();

                    sector = part.StartSector + part.SectorsCount;

                    if (part.FSType == FileSystemType.NTFS && (ulong)sector < __Space.ClusterCount)
                    {
                        try
                        {
                            var b = new Segment(512);
                            __Space.ReadClusters((ulong)sector, 1, b);

                            if (NTFSBootSector.IsNTFSBootSector(b))
                            {
                                var partAfter = new NTFSBootSector(b);

                                __Space.ReadClusters((ulong)part.StartSector, 1, b);
                                var bootSector = new NTFSBootSector(b);

                                if (partAfter.VolumeSerialNumber == bootSector.VolumeSerialNumber)
                                {
                                    sector++;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            __Log?.NewErrorMessage(e.Message);
                            continue;
                        }
                    }
                }

                if (longThread.IsAborted)
                {
                    return FinderStatus.Cancelled;
                }

                NotifyProgress((long)((ulong)(sector * 100) / __Space.ClusterCount));

                if (sector >= (long)__Space.ClusterCount)
                {
                    return FinderStatus.OK;
                }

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

                var nothingNewFound = true;

                for (int s = 0; s < (long)maxBlockCount; s++)
                {
                    if (longThread.IsAborted)
                    {
                        return FinderStatus.Cancelled;
                    }

                    Segment oneSector = buf.Slice((uint)(s * 512), 512);

                    var validationResult = ValidatePartitionBootSector(oneSector, sector + s, longThread);

                    if (validationResult is null)
                        continue;

                    if (!validationResult.Item1)
                    {
                        validationResult.Item2.Where(p => p.SectorsCount > 0)
                            .ToList()
                            .ForEach(it => queue.Enqueue(it));
                        continue;
                    }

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

                if (nothingNewFound && queue.Count <= 0)
                    break;
            }

            return FinderStatus.NeedMoreScan;
        }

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

                for (int i = 0; i < 16; i++)
                {
                    var fnMPartitionInfo2 = new FnMPartitionInfo(
                        FileSystemType.NTFS,
                        fnMPartitionInfo.StartSector - fnMPartitionInfo.SectorsCount - i,
                        fnMPartitionInfo.SectorsCount,
                        fnMPartitionInfo.PartitionLabel)
                    {
                        UseCustomBootSector = true,
                        CustomBootSectorLBA = fnMPartitionInfo.StartSector
                    };
                    if (ValidateNtfsPartition(longThread, fnMPartitionInfo2, out validFileSystem))
                    {
                        fnMPartitionInfo.StartSector = fnMPartitionInfo2.StartSector;
                        fnMPartitionInfo.SectorsCount = fnMPartitionInfo2.SectorsCount;
                        fnMPartitionInfo.UseCustomBootSector = true;
                        fnMPartitionInfo.CustomBootSectorLBA = fnMPartitionInfo2.CustomBootSectorLBA;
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
            else if (fnMPartitionInfo.FSType == FileSystemType.LVM)
            {
                if (!ValidateLVMPartition(longThread, fnMPartitionInfo, out LVMContainer? validLVM))
                    return Tuple.Create(false, returnValue);

                if (validLVM == null)
                    return Tuple.Create(true, returnValue); //This LVM is ignored, but it is still considered valid.

                var lvmPartition = new FnMPartitionInfo(validLVM.GetFileSystems(__Log).ToArray(), validLVM.ContainerName,
                    FileSystemType.LVM, fnMPartitionInfo.StartSector, fnMPartitionInfo.SectorsCount, fnMPartitionInfo.CustomBootSectorLBA);
                lvmPartition.StartSector = fnMPartitionInfo.StartSector;
                lvmPartition.SectorsCount = fnMPartitionInfo.SectorsCount;
                lvmPartition.LVMContainer = fnMPartitionInfo.LVMContainer;

                return Tuple.Create(true, new List<FnMPartitionInfo> { lvmPartition });
            }

            return Tuple.Create(false, returnValue);
        }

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
                    size = (ulong)(__Space.ClusterCount - (ulong)fnMPartitionInfo.StartSector);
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
                    size = (ulong)(__Space.ClusterCount - (ulong)fnMPartitionInfo.StartSector);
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
                    size = (ulong)(__Space.ClusterCount - start);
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

                    size = (ulong)(__Space.ClusterCount - start);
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

                    size = (ulong)(__Space.ClusterCount - start);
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

        private bool ValidateLVMPartition(ILongOperationThread longThread, FnMPartitionInfo fnMPartitionInfo, out LVMContainer? validFileSystem)
        {
            validFileSystem = null;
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

                validFileSystem = LVMContainer.Create(__Space, fnMPartitionInfo, __FoundPartitions);
                fnMPartitionInfo.LVMContainer = validFileSystem;
                return true;
            }
            catch (Exception e)
            {
                LogException(longThread, e);
            }

            return false;
        }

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

                    size = (ulong)(__Space.ClusterCount - start);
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

        public unsafe FnMPartitionInfo ValidateBootSector(ILongOperationThread longThread, long sectorStart,
            Segment oneSector, string label = "")
        {
            if (longThread == null)
                throw new ArgumentNullException(nameof(longThread));

            if (oneSector == null)
                throw new ArgumentNullException(nameof(oneSector));

            var benchmarkFrom = (uint)0;

            if (__LVMBootSectorValidator.Validate(oneSector, null, ref benchmarkFrom) != default)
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

            if (__NtfsSectorValidator.Validate(oneSector, null, ref benchmarkFrom) != default)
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
            else if (__ExFatBootSectorValidator.Validate(oneSector, null, ref benchmarkFrom) != default)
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
            else if (__Fat32BootSectorValidator.Validate(oneSector, null, ref benchmarkFrom) != default || __Fat16BootSectorValidator.Validate(oneSector, null, ref benchmarkFrom) != default)
            {
                if (longThread.IsAborted)
                    return __UnknownPartition;

                try
                {
                    var fatSector = FATBootSector.CreateFATBootSector(oneSector);
                    fatSector.Initialize();
                    FileSystemType fileSystemType = FileSystemType.Unknown;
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
                if ((ulong)sectorStart < __Space.ClusterCount - 2)
                {
                    if (__ExtBootSectorValidator.Validate(oneSector, null, ref benchmarkFrom) != default)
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

                            return new FnMPartitionInfo(fileSystemType, sectorStart - 2, extFs.NumberOfSectors, label);
                        }
                        catch (Exception e)
                        {
                            LogException(longThread, e);
                        }

                        return __UnknownPartition;
                    }
                    else if (__HfsVolumeHeaderValidator.Validate(oneSector, null, ref benchmarkFrom) != default)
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
                    else if (__XFSBootSectorValidator.Validate(oneSector, null, ref benchmarkFrom) != default)
                    {
                        if (longThread.IsAborted)
                            return __UnknownPartition;

                        var sb = (NetFSTools.XFS.XFSSuperblock)CustomMarshaler.PtrToStructure(oneSector, typeof(NetFSTools.XFS.XFSSuperblock));
                        return new FnMPartitionInfo(FileSystemType.XFS, sectorStart, (long)sb.DataBlocks * (long)(sb.BlockSize / __Space.ClusterSize), label);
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
