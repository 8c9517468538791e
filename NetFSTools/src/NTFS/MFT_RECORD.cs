using System;
using System.Runtime.InteropServices;

namespace NetFSTools.NTFS;

/// <summary>
/// A 48-byte header. An MFT reference such as base_mft_record packs the record number in its low 48
/// bits and sequence_number in its high 16. If the sequence numbers differ, the target record has
/// been reused.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct MFT_RECORD
{
    /// <summary>
    /// Check this 4-byte signature before trusting any other field.
    /// </summary>
    [MarshalAs(UnmanagedType.U4)]
    public NTFS_RECORD_TYPES magic; /* Usually the constant "FILE" */
    /// <summary>
    /// The update sequence array: the last 2 bytes of each 512-byte sector hold the sequence value.
    /// Restore the saved originals before parsing anything past the first sector.
    /// </summary>
    public ushort              usa_ofs;        /* See NTFS_RECORD definition above. */
    /// <summary>
    /// Includes the sequence value itself, so it is 1 plus the sector count. A 1024-byte record has
    /// usa_count 3.
    /// </summary>
    public ushort              usa_count;      /* See NTFS_RECORD definition above. */

    [MarshalAs(UnmanagedType.U8)]
    public ulong lsn;              /* $LogFile sequence number for this record.
                                         Changed every time the record is modified. */

    public ushort        sequence_number;   /* Number of times this mft record has been
                                             reused. (See description for MFT_REF
                                             above.) NOTE: The increment (skipping zero)
                                             is done when the file is deleted. NOTE: If
                                             this is zero it is left zero. */
    public ushort        link_count;        /* Number of hard links, i.e. the number of
                                             directory entries referencing this record.
                                             NOTE: Only used in mft base records.
                                             NOTE: When deleting a directory entry we
                                             check the link_count and if it is 1 we
                                             delete the file. Otherwise we delete the
                                             FILE_NAME_ATTR being referenced by the
                                             directory entry from the mft record and
                                             decrement the link_count. */
    public ushort        attrs_offset;      /* Byte offset to the first attribute in this
                                             mft record from the start of the mft record.
                                             NOTE: Must be aligned to 8-byte boundary. */
    public ushort        flags;             /* Bit array of MFT_RECORD_FLAGS. When a file is
                                             deleted, the MFT_RECORD_IN_USE flag is set to
                                             zero. */
    public uint          bytes_in_use;      /* Number of bytes used in this mft record.
                                             NOTE: Must be aligned to 8-byte boundary. */
    public uint          bytes_allocated;   /* Number of bytes allocated for this mft
                                             record. This should be equal to the mft
                                             record size. */

    [MarshalAs(UnmanagedType.U8)]
    public ulong base_mft_record;  /* This is zero for base mft records.
                                     When it is not zero it is a mft reference
                                     pointing to the base mft record to which
                                     this record belongs (this is then used to
                                     locate the attribute list attribute present in
                                     the base record which describes this
                                     extension record and hence might need
                                     modification when the extension record itself
                                     is modified, also locating the attribute
                                     list also means finding the other potential
                                     extents, belonging to the non-resident
                                     attributes in this record). */
    public ushort        next_attr_instance;        /* The instance number that will be
                                             assigned to the next attribute added to
                                             this mft record.
                                             NOTE: Incremented each time after it is used.
                                             NOTE: Every time the mft record is reused
                                             this number is set to zero.  NOTE: The first
                                             instance number is always 0. */
    public ushort reserved;         /* Reserved, used to align data on 4 bytes */
    /// <summary>
    /// At offset 44, so the header ends at 48. An attrs_offset below that, or beyond bytes_in_use,
    /// points outside valid attribute space.
    /// </summary>
    public uint          mft_record_number; /* Number of this mft record. */
}
