using System.Collections.Generic;
using System.Linq;

namespace NetFSTools.SearchPartitions
{
    /// <summary>
    /// The partitions found so far. An entry equal to one already listed (same type, start, size
    /// and volume) is not added again.
    /// </summary>
    public class FnMPartitionsList : List<FnMPartitionInfo>
    {
        public new void Add(FnMPartitionInfo info)
        {
            if (!IsExceptionToTheRules(info))
                base.Add(info);
        }

        /// <summary>
        /// True when the entry is already listed, so a search need not validate it again.
        /// </summary>
        public bool IsExceptionToTheRules(FnMPartitionInfo info)
        {
            return this.Any(it => it.FSType == info.FSType && it.StartSector == info.StartSector &&
                                  it.SectorsCount == info.SectorsCount && it.VolumeIndex == info.VolumeIndex);
        }
    }
}
