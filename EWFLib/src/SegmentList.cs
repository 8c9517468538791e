/*
 * A list of segments giving totals over all of them and section lookups across them.
 */
using System.Collections.Generic;
using System.Linq;
using EWFLib.Sections;

namespace EWFLib;

internal class SegmentList : List<EWFSegment> {


    /// <summary>
    /// Sum of the segments' media sizes as ulong; 0 for an empty list.
    /// </summary>
    public ulong MediaSize => this.Aggregate((ulong)0, (prev, segment) => prev + segment.MediaSize);

    public long ChunkCount => this.Sum(seg => seg.ChunkCount);

    /// <summary>
    /// Returns the sections from the first segment whose lookup is not null, without merging later
    /// segments. Returns null when no segment yields one.
    /// </summary>
    public IEnumerable<T>? SectionsOfType<T>() where T : EWFSection {
        foreach (var segment in this) {
            var enumerable = segment.GetSectionsOfType<T>();
            if (enumerable is not null) {
                return enumerable;
            }
        }
        return null;
    }

    public T? FirstSectionOfType<T>() where T : EWFSection {
        return SectionsOfType<T>()?.FirstOrDefault();
    }
}
