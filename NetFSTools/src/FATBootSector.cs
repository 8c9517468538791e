using Common;
using NetFSTools.FAT;

namespace NetFSTools
{
    /// <summary>
    /// FAT boot sector base class. This class provides for accessing the base functionality which is then extended by
    /// sub-classes for the different flavours of FAT.
    /// <para/>
    /// This base class also provides some static methods which are useful when parsing FAT volumes and de-coupling the
    /// handling of the different FAT flavours.
    /// </summary>
    public class FATBootSector
    {
        /// <summary>
        /// This is the number of sectors.
        /// </summary>
        private long __NumberOfSectors; 

        /// <summary>
        /// This is the FAT type.
        /// </summary>
        private NetFSTools.FAT.FATType __FATType;

        /// <summary>
        /// This is used to create the appropriate <see cref="NetFSTools.FATBootSector"/> object depending on the
        /// boot sector specified.
        /// </summary>
        /// <param name="bootSector">
        /// This is the boot sector.
        /// </param>
        /// <returns>
        /// This method returns a <see cref="NetFSTools.FATBootSector"/> object.
        /// </returns>
        public static FATBootSector CreateFATBootSector(Common.Segment bootSector)
        {
            // Determine the FAT type.
            FATType FATType = FATType.FAT12;
            // Returns null rather than throwing when the type cannot be determined, so callers
            // must check for null.
            if (FATStruc.DetermineFatType(bootSector, ref FATType) == false)
            {
                // Invalid boot sector.
                return null;
            }

            // Create the appropriate boot sector object.
            switch (FATType)
            {
                case FATType.FAT12:
                    // The handler constructors for FAT16 and FAT32 throw if their own validation
                    // fails, so this factory can still throw despite the null path.
                    return new FAT12BootSector(bootSector);
                case FATType.FAT16:
                    return new FAT16BootSector(bootSector);
                case FATType.FAT32:
                    return new FAT32BootSector(bootSector);
                // Any FAT type without a handler also yields null.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only records the type; the sector count is set later by Initialize in the derived class.
        /// </summary>
        public FATBootSector(NetFSTools.FAT.FATType fatType)
        {
            __FATType = fatType;
        }

        /// <summary>
        /// Base version leaves NumberOfSectors at 0.
        /// </summary>
        public virtual void Initialize()
        {

        }

        /// <summary>
        /// Set general parameters.
        /// </summary>
        /// <param name="numberOfSectors">
        /// These are the number of sectors in the file-system.
        /// </param>
        protected void SetGeneralParameters(long numberOfSectors)
        {
            // Holds a long so a 32-bit large sector count fits without overflow.
            __NumberOfSectors = numberOfSectors;
        }

        public NetFSTools.FAT.FATType FATType { get { return __FATType; } }

        public long NumberOfSectors { get { return __NumberOfSectors; } }
    }
}
