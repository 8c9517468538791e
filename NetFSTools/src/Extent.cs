using System.Runtime.Serialization;

namespace NetFSTools;

/// <summary>
/// Exception class for the Extent classes.
/// </summary>
public class ExtentException : Exception
{
    /// <summary>
    /// Constructs the exception with the supplied message.
    /// </summary>
    /// <param name="message">Exception message</param>
    public ExtentException( string message ) : base( message ) { }
}

/// <summary>
/// Defines a contiguous mapping from virtual cluster to external representation (tag).
/// For example, in NTFS, this is a VCN to LCN mapping and in EXT they would be logical to physical
/// cluster (block) mappings. A tag can also be extended to represent other forms of storage repositories
/// such as the required ntfs_win_bkups attribute for C:NTFS backup (which identifies the region
/// that must be backed up from region C: in the form of two VCN mappings (of clusters on C:).
///
/// In EXTENT FS, could define a tag with file logical positions with their physical disk LBN's.
/// </summary>
[Serializable]
public class Extent : ICloneable, ISerializable
{
    /// <summary>
    /// Constructs an extent mapping.
    /// </summary>
    /// <param name="vcn">Starting virtual cluster number of the mapping</param>
    /// <param name="tag">Tag value, consult specific filesystem for definition</param>
    /// <param name="length">Length extended by the mapping</param>
    public Extent( ulong vcn, ulong tag, ulong length )
    {
        Length = length;
        Tag = tag;
        Vcn = vcn;
    }

    /// <summary>
    /// Gets the starting virtual cluster number of the extent.
    /// </summary>
    public ulong Vcn { get; }

    /// <summary>
    /// Gets the tag for the extent
    /// </summary>
    public ulong Tag { get; }

    /// <summary>
    /// Gets the length of the extent
    /// </summary>
    public ulong Length { get; }

    /// <summary>
    /// Checks for equality of the extent objects.
    /// </summary>
    /// <param name="obj">Object to check against.</param>
    /// <returns>True if equal</returns>
    public override bool Equals( object obj )
    {
        if ( obj is not Extent cast )
        {
            return false;
        }

        // GetHashCode is overridden to match this comparison, so equal extents hash alike.
        return cast.Vcn == Vcn && cast.Tag == Tag && cast.Length == Length;
    }

    /// <summary>
    /// Gets a hash code consistent with Equals.
    /// </summary>
    /// <returns>Hash code</returns>
    public override int GetHashCode() => ( Vcn, Tag, Length ).GetHashCode();

    /// <summary>
    /// Checks to see if the extent has the requested vcn within its range.
    /// </summary>
    /// <param name="vcn">VCN to check</param>
    /// <returns>True if the VCN is in the extent range</returns>
    public bool HasVcn( ulong vcn )
    {
        // The range is half-open, from Vcn up to but not including Vcn + Length. Example: Vcn 10
        // and Length 5 cover 10 through 14.
        return vcn >= Vcn && vcn < Vcn + Length;
    }

    /// <summary>
    /// Instance method for checking for overlapping ranges of extents.
    /// </summary>
    /// <param name="extent">Extent to check against.</param>
    /// <returns>True if they overlap.</returns>
    public bool Overlaps( Extent extent )
    {
        // The two checks together catch every overlap of half-open ranges. The first catches the
        // other range starting inside this one, and the second catches this range starting inside
        // the other. Ranges that merely touch do not overlap.
        if ( extent.Vcn >= Vcn && extent.Vcn < Vcn + Length )
        {
            return true;
        }

        return Vcn >= extent.Vcn && Vcn < extent.Vcn + extent.Length;
    }

    /// <summary>
    /// Static method for checking for overlapping ranges of extents.
    /// </summary>
    /// <param name="a">Extent a</param>
    /// <param name="b">Extent b</param>
    /// <returns>True if they overlap.</returns>
    public static bool Overlaps( Extent a, Extent b ) => a.Overlaps( b );

    /// <summary>
    /// Gets the string representation of this class.
    /// </summary>
    /// <returns>String representative of the object</returns>
    public override string ToString() => $"EXTENT(vcn: {Vcn}; TAG: {Tag}; LEN: {Length})";

    /// <summary>
    /// Clones the Extent object.
    /// </summary>
    /// <returns>Clone</returns>
    public object Clone()
    {
        // All three fields are immutable values, so a new instance holds a full copy.
        return new Extent( Vcn, Tag, Length );
    }

    #region ISerializable Support

    /// <summary>
    ///     Serializatin constructor.
    /// </summary>
    /// <param name="information">Information</param>
    /// <param name="context">Context place holder</param>
    public Extent( SerializationInfo information, StreamingContext context )
    {
        // The keys must match those written in GetObjectData. The order of reads does not matter
        // because values are looked up by name.
        Length = information.GetUInt64( "len" );
        Tag = information.GetUInt64( "tag" );
        Vcn = information.GetUInt64( "vcn" );
    }

    /// <summary>
    ///     Used in serialization to set the serialization information block.
    /// </summary>
    /// <param name="info">Information to serialize into</param>
    /// <param name="context">Context place holder</param>
    public virtual void GetObjectData( SerializationInfo info, StreamingContext context )
    {
        info.AddValue( "vcn", Vcn );
        info.AddValue( "len", Length );
        info.AddValue( "tag", Tag );
    }

    #endregion
}
