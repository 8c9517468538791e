using System;
using Common;
using NetFSTools.LVM;

namespace NetFSTools.SearchPartitions
{
    /// <summary>
    /// One partition found by FnMPartitionFinder: its file system type, start and size in
    /// sectors, and the file system once validated. A container (an APFS container, an LVM volume
    /// group) holds the partitions found inside it in SubItems.
    /// </summary>
    public class FnMPartitionInfo
    {
        public FnMPartitionInfo(FileSystemType fsType, long startSector, long sectorsCount, string partitionLabel)
        {
            FSType = fsType;
            StartSector = startSector;
            SectorsCount = sectorsCount;
            PartitionLabel = partitionLabel;
        }

        /// <summary>
        /// An APFS container without a usable volume.
        /// </summary>
        public FnMPartitionInfo(long startSector, long sectorsCount)
            : this(FileSystemType.APFS, startSector, sectorsCount, string.Empty)
        {
        }

        /// <summary>
        /// An APFS container entry holding its volumes, which share the container's start and size.
        /// </summary>
        public FnMPartitionInfo(FnMPartitionInfo[] subItems, string partitionLabel)
            : this(FileSystemType.APFS, subItems[0].StartSector, subItems[0].SectorsCount, partitionLabel)
        {
            SubItems = subItems;
        }

        public FnMPartitionInfo(FnMPartitionInfo[] subItems, string partitionLabel, FileSystemType fsType, long startSector, long sectorsCount, long customBootSectorLBA)
            : this(fsType, startSector, sectorsCount, partitionLabel)
        {
            SubItems = subItems;
            CustomBootSectorLBA = customBootSectorLBA;
            UseCustomBootSector = true;
        }

        public FileSystemType FSType { get; set; }
        public long StartSector { get; set; }
        public long SectorsCount { get; set; }
        public string PartitionLabel { get; set; }

        /// <summary>
        /// The boot sector (or LVM label) to read instead of the one at StartSector.
        /// </summary>
        public long CustomBootSectorLBA { get; set; }
        public bool UseCustomBootSector { get; set; }

        public IFileSystem? ValidFileSystem { get; set; }
        public LVMContainer? LVMContainer { get; set; }

        /// <summary>
        /// Which volume of a container this entry is (APFS volumes); 0 for a single file system.
        /// </summary>
        public int VolumeIndex { get; set; }
        public bool IsSubItem { get; set; }
        public FnMPartitionInfo[] SubItems { get; set; } = new FnMPartitionInfo[0];

        /// <summary>
        /// An ext or HFS header found in the first two sectors gives a start of -1 or -2; it is
        /// shown as 0.
        /// </summary>
        public long PositiveStartSector => Math.Max(0, StartSector);
        public string FriendlyFSType => FSType.ToUIString();
        public string FriendlyPartitionSize => Helper.CapacityToString((ulong)SectorsCount * 512);

        public FnMPartitionInfo Copy(int volumeIndex)
        {
            var copy = (FnMPartitionInfo)MemberwiseClone();
            copy.VolumeIndex = volumeIndex;
            return copy;
        }
    }
}
