namespace NetFSTools.NTFS
{
    /*
   NTFS RECORD TYPES - MAGIC CONSTANTS
   https://flatcap.org/linux-ntfs/ntfs/concepts/ntfs_record_types.html
   */
    public enum NTFS_RECORD_TYPES : int
    {
        magic_NULL = 0,
        /// <summary>
        /// Magic values are the four ASCII tag bytes read as a little-endian int, so
        /// 'F','I','L','E' on disk becomes 0x454C4946.
        /// </summary>
        magic_FILE = 0x454C4946, // Always to Uppercase 'FILE'
        magic_INDX = 0x58444E49, // Always to Uppercase 'INDX'
        magic_HOLE = 0x454C4F48, // Always to Uppercase 'HOLE'
        magic_RSTR = 0x52545352, // Always to Uppercase 'RSTR'
        magic_RCRD = 0x44524352, // Always to Uppercase 'RCRD'
        magic_CHKD = 0x444B4843, // Always to Uppercase 'CHKD'
        /// <summary>
        /// Marks a record that failed its multi-sector fixup check and must not be trusted as data.
        /// </summary>
        magic_BAAD = 0x44414142, // Always to Uppercase 'BAAD'
    }

    /*
	MFT FILE RECORD ENTRY FLAGS
	*/
    public enum NTFSEntryFlags : int
    {
        /// <summary>
        /// Bit flags read from the record header: bit 0 means in use, bit 1 means directory.
        /// </summary>
        NotInUse = 0x00,
        InUse = 0x01,
        Folder = 0x02,       // this record is a directory
        /// <summary>
        /// Combination of InUse and Folder, so a live directory reads as 3 rather than either
        /// single flag.
        /// </summary>
        FolderInUse = 0x03,
    }

    /*
	Resident Attribute FLAGS
	*/
    public enum RESIDENT_ATTR_FLAGS : int
    {
        RESIDENT_ATTR_IS_INDEXED = 0x0001,
    }
}
