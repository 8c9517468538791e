namespace EWFLib.Sections
{
    /// <summary>
    /// Section type
    /// </summary>
    public enum SectionType
    {
        /// <summary>
        /// Header section (ASCII header)
        /// </summary>
        Header = 0,

        /// <summary>
        /// Header section (UTF-16 Encoded header)
        /// </summary>
        Header2 = 1,

        /// <summary>
        /// Volume section
        /// </summary>
        Volume = 2,

        /// <summary>
        /// Sectors section
        /// </summary>
        Sectors = 3,

        /// <summary>
        /// Table section
        /// </summary>
        Table = 4,

        /// <summary>
        /// Reverse of table section
        /// </summary>
        Table2 = 5,

        /// <summary>
        /// Sessions section
        /// </summary>
        Data = 6,

        /// <summary>
        /// List of read errors section
        /// </summary>
        Error2 = 7,

        /// <summary>
        /// MD5 digest
        /// </summary>
        Digest = 8,

        /// <summary>
        /// SHA1 digest and MD5 digest (for backward compatibility)
        /// </summary>
        Hash = 9,

        /// <summary>
        /// L01: digest and metadata
        /// </summary>
        Ltypes = 10,

        /// <summary>
        /// L01: tree of virtual disks
        /// </summary>
        Ltree = 11,

        /// <summary>
        /// Section end?
        /// </summary>
        Done = 12,

        /// <summary>
        /// L01: denotes a segment file
        /// </summary>
        Next = 13,

        /// <summary>
        /// Unknown
        /// </summary>
        Unknown = 14,

        /// <summary>HashErr 
        /// L01: fragments
        /// </summary>
        CorruptedSectors = 15,
    }
}
