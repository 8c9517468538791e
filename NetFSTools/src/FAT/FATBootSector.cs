/*
 * Base for the per-type boot sector wrappers. It holds the FAT type given at construction and a
 * sector count that subclasses set from Initialize. CreateFATBootSector asks
 * FATStruc.DetermineFatType for the type and builds the matching subclass. It returns null when
 * detection fails or the type is none of the three.
 */
using Common;

namespace NetFSTools.FAT
{
    public abstract class FATBootSector
    {
        private long __NumberOfSectors;
        private readonly FATType __FATType;

        /// <summary>
        /// The switch runs only when DetermineFatType returns true. The FAT16 and FAT32
        /// constructors can still throw if their validators reject the segment, and NumberOfSectors
        /// stays zero until Initialize is called.
        /// </summary>
        public static FATBootSector CreateFATBootSector(Segment bootSector)
        {
            FATType fatType = FATType.FAT12;
            if (!FATStruc.DetermineFatType(bootSector, ref fatType))
                return null;

            switch (fatType)
            {
                case FATType.FAT12:
                    return new FAT12BootSector(bootSector);
                case FATType.FAT16:
                    return new FAT16BootSector(bootSector);
                case FATType.FAT32:
                    return new FAT32BootSector(bootSector);
                default:
                    return null;
            }
        }

        public FATBootSector(FATType fatType)
        {
            __FATType = fatType;
        }

        /// <summary>
        /// The default does nothing, leaving NumberOfSectors at zero.
        /// </summary>
        public virtual void Initialize()
        {
        }

        protected void SetGeneralParameters(long numberOfSectors)
        {
            __NumberOfSectors = numberOfSectors;
        }

        public FATType FATType
        {
            get { return __FATType; }
        }

        public long NumberOfSectors
        {
            get { return __NumberOfSectors; }
        }
    }
}
