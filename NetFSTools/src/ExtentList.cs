using System.Collections;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools;

/// <summary>
/// Defines a list of extents with helper methods to perform searching.
///
/// The extent list suports a low to high VCN listing that can be tagged. The tagging
/// must be contiguous in association with the VCN. An overriding class may updatee this
/// behavior. For instance, by default the tag simply extends the mapping as if the
/// physical mapping along with the VCN were also contiguous.
/// </summary>
[Serializable]
public class ExtentList : IEnumerable<Extent>, ICloneable, ISerializable
{
    /// <summary>
    /// Value representing a invalid virtual cluster number
    /// </summary>
    public const ulong INVALID_CLUSTER = 0xFFFFFFFFFFFFFFFFL;

    /// <summary>
    /// Value representing a lack of a valid virtual luster number
    /// </summary>
    public const ulong NONE_CLUSTER = 0xFFFFFFFFFFFFFFFEL;

    private IList<Extent> __Extents;

    /// <summary>
    /// Constructs an extent list
    /// </summary>
    public ExtentList()
    {
        __Extents = new List<Extent>();
    }

    /// <summary>
    /// Constructs an extent list with a pre-built list of extents
    /// Note: This list is not copied.
    /// </summary>
    /// <param name="extents">Initial extent list</param>
    public ExtentList( IList<Extent> extents )
    {
        // The caller's list is kept by reference. Its extents, in VCN order as AddMapping keeps
        // them, give LowestVcn, HighestVcn, FragmentCount and MappingLength.
        __Extents = extents;
        foreach ( var extent in extents )
        {
            // As in AddMapping, only a VCN gap starts a new fragment.
            if ( FragmentCount == 0 || HighestVcn + 1 != extent.Vcn )
            {
                FragmentCount++;
            }

            LowestVcn = Math.Min( LowestVcn, extent.Vcn );
            HighestVcn = extent.Vcn + extent.Length - 1;
            MappingLength += extent.Length;
        }
    }

    /// <summary>
    /// Gets the lowest VCN present in the list
    /// </summary>
    public ulong LowestVcn { get; private set; } = INVALID_CLUSTER;

    /// <summary>
    /// Gets the highest VCN present in the list
    /// </summary>
    public ulong HighestVcn { get; private set; } = INVALID_CLUSTER;

    /// <summary>
    /// Gets the number of mapping fragments for this extent list
    /// In other words, the number of separate contiguous mapping ranges included within the list
    /// </summary>
    public int FragmentCount { get; private set; }

    /// <summary>
    /// Gets the number of extents in the list
    /// </summary>
    public int Count => __Extents.Count;

    /// <summary>
    /// Gets the extent at the specific index
    /// </summary>
    /// <param name="index">0 based index for the list</param>
    public Extent this[ int index ] => __Extents[index];

    /// <summary>
    /// Merges extent lists, such that the extent list of a and b are added.
    /// </summary>
    /// <param name="a">Extent list A</param>
    /// <param name="b">Extent list B</param>
    /// <returns>Merged list of extents of A and B</returns>
    /// <see cref="AddMapping(Extent)"/>
    private static ExtentList MergeExtentLists( ICloneable a, IEnumerable<Extent> b )
    {
        // The left list is cloned, so neither operand of + is changed. Overlaps in b still throw
        // from AddMapping.
        var res = (ExtentList) a.Clone();

        foreach ( var extent in b )
        {
            res.AddMapping( extent );
        }

        return res;
    }

    /// <summary>
    /// Gets the logical length of the extents in the extent list
    /// </summary>
    /// <see cref="AddMapping(Extent)"/>
    public ulong MappingLength { get; private set; }

    /// <summary>
    /// Adds a new extent mapping with the supplied VCN, tag, and length.
    /// </summary>
    /// <param name="vcn">VCN to use</param>
    /// <param name="tag">Tag to use</param>
    /// <param name="length">Length extended</param>
    public void AddMapping( ulong vcn, ulong tag, ulong length )
    {
        AddMapping( new Extent( vcn, tag, length ) );
    }

    /// <summary>
    /// Adds a new extent mapping to the extent list.
    /// This method maintains the sorted order of the entries.
    /// </summary>
    /// <param name="extent">Extent to add</param>
    public void AddMapping( Extent extent )
    {
        // Zero-length extents are rejected because the range checks assume every extent covers at
        // least one cluster.
        if ( extent.Length == 0 )
        {
            throw new ExtentException( Str.Get( "ExtentException_InvalidExtent", extent ) );
        }

        if ( Count > 0 )
        {
            var pos = Count - 1;

            // The walk goes back from the end to find the insert point after the last extent whose
            // Vcn is not above the new one. Appending in order costs one comparison.
            while ( pos >= 0 && extent.Vcn < __Extents[pos].Vcn )
            {
                pos--;
            }

            pos++;

            if ( pos == 0 )
            {
                var endOfExt = extent.Vcn + extent.Length;
                var first = __Extents[0];
                // Touching is allowed. Example: a new extent at 5 with length 3 ends at 8, which
                // is fine if the first extent starts at 8 but throws if it starts at 7.
                if ( endOfExt > first.Vcn )
                {
                    throw new ExtentException( Str.Get( "ExtentException_OverlappingExtents", extent, __Extents[0] ) );
                }

                __Extents.Insert( 0, extent );

                // A new leading extent that touches the old first one continues its fragment. Only
                // a gap adds a fragment. Tags are not compared here.
                if ( endOfExt != first.Vcn )
                {
                    FragmentCount++;
                }

                LowestVcn = extent.Vcn;
            }
            else if ( pos >= Count )
            {
                var last = __Extents[pos - 1];
                var endOfExt = last.Vcn + last.Length;

                // See if we can glom into last contiguous extent
                if ( endOfExt > extent.Vcn )
                {
                    throw new ExtentException( Str.Get( "ExtentException_OverlappingExtents", extent, last ) );
                }

                var extended = false;

                // Only exact Extent instances are merged. Derived types keep their own entries, so
                // any extra state is not lost by rebuilding a base Extent.
                if ( extent.GetType() == typeof(Extent) &&
                     last.GetType() == typeof(Extent) &&
                     last.Vcn + last.Length == extent.Vcn )
                {
                    // Merging needs both the VCNs and the tags to be contiguous, or both tags to
                    // be NONE_CLUSTER. Example: vcn 0, tag 100, len 4 followed by vcn 4, tag 104
                    // becomes vcn 0, tag 100, len 8.
                    if ( last.Tag + last.Length == extent.Tag
                         || ( last.Tag == NONE_CLUSTER && extent.Tag == NONE_CLUSTER ) )
                    {
                        // Extension candidate
                        __Extents.Remove( last );

                        // Extent is immutable, so the merged run replaces the last entry instead
                        // of being changed in place.
                        __Extents.Add( new Extent( last.Vcn, last.Tag, last.Length + extent.Length ) );
                        extended = true;
                    }
                }

                if ( !extended )
                {
                    __Extents.Add( extent );

                    // Only a VCN gap counts as a new fragment. An adjacent extent with a
                    // discontinuous tag is a separate entry but the same fragment.
                    if ( endOfExt != extent.Vcn )
                    {
                        FragmentCount++;
                    }
                }

                // This is the last cluster covered, not one past it. Example: vcn 10 with length 5
                // gives 14.
                HighestVcn = extent.Vcn + extent.Length - 1;
            }
            else
            {
                var addedFirst = false;
                var addedLast = false;

                var before = __Extents[pos - 1];
                var endOfExt = before.Vcn + before.Length;

                if ( endOfExt > extent.Vcn )
                {
                    throw new ExtentException( Str.Get( "ExtentException_OverlappingExtents", extent, before ) );
                }

                // The new extent touches its neighbour on the left, so it joins that fragment.
                if ( endOfExt == extent.Vcn )
                {
                    // Extension candidate
                    addedFirst = true;
                }

                var after = __Extents[pos];
                endOfExt = extent.Vcn + extent.Length;

                if ( endOfExt > after.Vcn )
                {
                    throw new ExtentException( Str.Get( "ExtentException_OverlappingExtents", extent, after ) );
                }

                if ( endOfExt == after.Vcn )
                {
                    // Extension candidate
                    addedLast = true;
                }

                // Middle inserts never merge entries. They only change the fragment count.
                // LowestVcn and HighestVcn stay the same because the insert lies inside the
                // current bounds.
                __Extents.Insert( pos, extent );

                // If the extent bridges both neighbours, two fragments become one. If it touches
                // only one side, the count is unchanged.
                if ( addedFirst && addedLast )
                {
                    FragmentCount--;
                }
                else if ( !addedFirst && !addedLast )
                {
                    FragmentCount++;
                }
            }
        }
        else
        {
            // Empty list
            __Extents.Add( extent );
            LowestVcn = extent.Vcn;
            HighestVcn = extent.Vcn + extent.Length - 1;
            FragmentCount = 1;
        }

        // This adds the extent's own length whether or not it was merged, so it stays the sum of
        // all mapped clusters.
        MappingLength += extent.Length;
    }

    /// <summary>
    /// Merges another list of extents with this one using AddMapping.
    /// </summary>
    /// <param name="list">List to merge</param>
    public void Extend( IEnumerable<Extent> list )
    {
        foreach ( var extent in list )
        {
            AddMapping( extent );
        }
    }

    /// <summary>
    /// Gets the index into the extent list for the extent that contains the VCN.
    /// </summary>
    /// <param name="vcn">Virtual cluster number</param>
    /// <returns>-1 when not present, index in all other cases</returns>
    public int MappingIndexFor( ulong vcn )
    {
        var lo = 0;
        var hi = Count - 1;

        // The ends are probed first on each pass, and each step narrows the range from both sides.
        // This relies on the extents being sorted by Vcn and not overlapping.
        while ( lo <= hi )
        {
            var entry = __Extents[lo];
            if ( entry.HasVcn( vcn ) )
            {
                return lo;
            }

            entry = __Extents[hi];
            if ( entry.HasVcn( vcn ) )
            {
                return hi;
            }

            var mid = ( lo + hi ) >> 1;

            // Once lo and hi are adjacent, mid cannot narrow the range any further. Both ends were
            // already checked, so the VCN is not mapped.
            if ( mid == lo || mid == hi )
            {
                break;
            }

            entry = __Extents[mid];

            if ( vcn > entry.Vcn )
            {
                if ( vcn < entry.Vcn + entry.Length )
                {
                    return mid;
                }

                lo = mid;
                hi--;
            }
            else if ( vcn < entry.Vcn )
            {
                hi = mid;
                lo++;
            }
            else
            {
                return mid;
            }
        }

        return -1;
    }

    /// <summary>
    /// Gets the tag for the extent that represents the VCN, in other words, does a mapping for VCN to tag.
    /// </summary>
    /// <param name="vcn">Virtual Cluster Number</param>
    /// <returns>Tag for that chunk</returns>
    public ulong TagForVcn( ulong vcn )
    {
        var idx = MappingIndexFor( vcn );

        if ( idx >= 0 )
        {
            // The offset within the extent is added to its starting tag. Example: vcn 0, tag 100,
            // len 8 maps vcn 5 to 100 + 5 = 105.
            return __Extents[idx].Tag + ( vcn - __Extents[idx].Vcn );
        }

        // 0 is returned for an unmapped VCN, which cannot be told apart from a real tag of 0.
        return 0;
    }

    /// <summary>
    /// Converts a VCN to a string representation, including invlid and non existant markers.
    /// </summary>
    /// <param name="vcn">Virtual cluster number</param>
    /// <returns>String representation (special token or as number)</returns>
    public static string VcnToString( ulong vcn )
    {
        if ( vcn == INVALID_CLUSTER )
        {
            return "INVALID_CLUSTER";
        }

        if ( vcn == NONE_CLUSTER )
        {
            return "NONE_CLUSTER";
        }

        return vcn.ToString();
    }

    /// <summary>
    /// Gets the string representation of the list.
    /// </summary>
    /// <returns>String representation of the list</returns>
    public override string ToString()
    {
        // On an empty list, both bounds show as INVALID_CLUSTER.
        return Str.Get( "ExtentList_ToString", Count, FragmentCount, VcnToString( LowestVcn ),
            VcnToString( HighestVcn ) );
    }

    /// <summary>
    /// Adds a new extent mapping using an extent list.
    /// </summary>
    /// <param name="a">Extent list to add to</param>
    /// <param name="b">Extent list to add</param>
    /// <returns>Merged extent list</returns>
    public static ExtentList operator +( ExtentList a, ExtentList b ) => MergeExtentLists( a, b );

    /// <summary>
    /// Checks equality comparisons on extent lists.
    /// </summary>
    /// <param name="obj">Object to compare</param>
    /// <returns>True if equal</returns>
    public override bool Equals( object obj )
    {
        if ( obj is not ExtentList cast )
        {
            return false;
        }

        // Cheap summary fields are compared first so that mismatched lists return before the
        // per-extent loop.
        if ( cast.LowestVcn != LowestVcn
             || cast.HighestVcn != HighestVcn
             || cast.Count != Count
             || cast.FragmentCount != FragmentCount )
        {
            return false;
        }

        for ( var i = 0; i < Count; i++ )
        {
            var mine = this[i];
            var other = cast[i];

            if ( !mine.Equals( other ) )
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Sorts the list in ascending VCN order.
    /// </summary>
    public void SortByVcn()
    {
        // Only the order changes. FragmentCount and the VCN bounds are not recomputed, and the
        // stored list is replaced by a new List.
        __Extents = __Extents.OrderBy( x => x.Vcn ).ToList();
    }

    /// <inheritdoc />
    public IEnumerator<Extent> GetEnumerator()
    {
        return __Extents.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return __Extents.GetEnumerator();
    }

    /// <summary>
    /// Clones the extent list.
    /// </summary>
    /// <returns>Clone</returns>
    public object Clone()
    {
        // The counters are copied instead of rebuilt through AddMapping, so the clone matches this
        // list even when those values did not come from AddMapping.
        var res = new ExtentList();

        foreach ( var extent in __Extents )
        {
            res.__Extents.Add( (Extent) extent.Clone() );
        }

        res.FragmentCount = FragmentCount;
        res.HighestVcn = HighestVcn;
        res.LowestVcn = LowestVcn;
        res.MappingLength = MappingLength;

        return res;
    }

    #region ISerializable Support

    /// <summary>
    /// Serializatin constructor.
    /// </summary>
    /// <param name="information">Information</param>
    /// <param name="context">Context place holder</param>
    public ExtentList( SerializationInfo information, StreamingContext context )
    {
        FragmentCount = information.GetInt32( "frgc" );
        HighestVcn = information.GetUInt64( "hiv" );
        LowestVcn = information.GetUInt64( "lov" );
        MappingLength = information.GetUInt64( "mpln" );

        // The stored value must be a List<Extent>. Any other IList implementation fails this cast,
        // even if it was serialized from the constructor that takes a supplied list.
        __Extents = (List<Extent>) information.GetValue( "extz", typeof(List<Extent>) );
    }

    /// <summary>
    /// Used in serialization to set the serialization information block.
    /// </summary>
    /// <param name="info">Information to serialize into</param>
    /// <param name="context">Context place holder</param>
    public void GetObjectData( SerializationInfo info, StreamingContext context )
    {
        info.AddValue( "frgc", FragmentCount );
        info.AddValue( "hiv", HighestVcn );
        info.AddValue( "lov", LowestVcn );
        info.AddValue( "mpln", MappingLength );

        info.AddValue( "extz", __Extents );
    }

    #endregion
}
