using System.Collections.Generic;
using System.Linq;

namespace NetFSTools.SearchPartitions
{
    /// <summary>
    /// The partitions found so far. An entry that starts inside one already listed is not added:
    /// it is a copy of a boot sector (FAT32 keeps one 6 sectors in) or a volume the listed one
    /// holds. Utility partitions (dynamic disk data, Core Storage, ...) hold the volumes that a
    /// search finds in them, so they rule nothing out.
    /// </summary>
    public class FnMPartitionsList : List<FnMPartitionInfo>
    {
        public new void Add(FnMPartitionInfo info)
        {
            if (!IsExceptionToTheRules(info))
                base.Add(info);
        }

        /// <summary>
        /// True when the entry starts inside one already listed, so a search need not validate it.
        /// </summary>
        public bool IsExceptionToTheRules(FnMPartitionInfo info)
        {
            return this.Any(it => it.FSType is not FileSystemType.UtilityPartition &&
                                  it.StartSector <= info.StartSector && info.StartSector < it.StartSector + it.SectorsCount);
        }
    }
}
