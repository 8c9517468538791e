namespace EWFLib
{
    /// <summary>
    /// EWF 1.0 <see cref="EWF.Volume"/> MediaType
    /// </summary>
    public enum EWFMediaType : byte
    {
        /// <summary>
        /// Removable media such as floppy disk, Zip or Jaz disk
        /// </summary>
        Removable = 0x00,

        /// <summary>
        /// Fixed media such as internal hard disk drive
        /// </summary>
        Fixed = 0x01,

        /// <summary>
        /// Optical disk such as cdrom, dvdrom
        /// </summary>
        Optical = 0x03,

        /// <summary>
        /// Single files such as file systems
        /// </summary>
        Logical = 0x0E,

        /// <summary>
        /// Memory such as RAM, swap or page files
        /// </summary>
        Memory = 0x10
    }
}
