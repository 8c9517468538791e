namespace NetFSTools
{
    /// <summary>
    /// A partition as a partition table or a finder reports it, in sectors of the disk.
    /// RealStartingSector is where the file system's own boot structure was found, which may lie
    /// past StartingSector.
    /// </summary>
    public class PartitionInfo
    {
        public long StartingSector { get; set; }

        public long RealStartingSector { get; set; }

        public long SectorCount { get; set; }

        public FileSystemType PartitionType { get; set; } = FileSystemType.Unknown;

        public EPartitionStatus Status { get; set; }

        public string Label { get; set; }

        public PartitionInfo Clone()
        {
            return (PartitionInfo)MemberwiseClone();
        }
    }
}
