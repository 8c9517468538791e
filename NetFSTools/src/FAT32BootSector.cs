using System;
using System.Runtime.InteropServices;
using Common;
using NetFSTools.FAT;
using static NetFSTools.FAT.FATStruc;

namespace NetFSTools
{
    /// <summary>
    /// FAT32 boot sector. This class provides access to the FAT32 boot sector structure.
    /// </summary>
    public class FAT32BootSector : FATBootSector
    {
        /// <summary>
        /// This is the <see cref="NetFSTools.FAT.FATStruc.Sfat32BootSector"/> structure corresponding to the FAT32 boot
        /// sector.
        /// </summary>
        private Sfat32BootSector __FAT32BootSector;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="bootSector">
        /// This is the <see cref="Common.Segment"/> object representing the boot sector.
        /// </param>
        public FAT32BootSector(Common.Segment bootSector) : base(NetFSTools.FAT.FATType.FAT32)
        {
            // Validation runs before marshalling so an invalid sector raises an exception rather
            // than yielding a half-read structure.
            if (IsValid(bootSector) == false)
            {
                throw new Exception(Str.Get("FATException_FAT32InvalidBootSector"));
            }

            // Convert the boot sector to a boot sector object.
            __FAT32BootSector = (Sfat32BootSector)Marshal.PtrToStructure(bootSector.Data, typeof(Sfat32BootSector));
        }

        /// <summary>
        /// This method determines if the boot sector specified is a valid FAT32 boot sector.
        /// </summary>
        /// <param name="bootSector">
        /// This is the <see cref="Common.Segment"/> object representing the boot sector.
        /// </param>
        /// <returns>
        /// If the boot sector is valid then this method returns true; otherwise it returns false.
        /// </returns>
        public static bool IsValid(Common.Segment bootSector)
        {
            // Create a FAT32 boot sector validator object.
            FAT32BootSectorValidator Validator = new FAT32BootSectorValidator();

            // Validate the boot sector.
            uint ErrorCode = 0;
            // A null second argument and a discarded error code mean only the pass or fail result
            // is reported.
            if (Validator.Validate(bootSector, null, ref ErrorCode) == EStructureValidationStatus.Invalid) { return false; }

            // Otherwise, the boot sector is valid.
            return true;
        }

        /// <summary>
        /// Must be called after construction; until then NumberOfSectors reads 0.
        /// </summary>
        public override void Initialize()
        {
            // The 16-bit sector count is zero when the volume is too large for it; only then is
            // the 32-bit large_sectors field used.
            if (__FAT32BootSector.bpb.sectors != 0)
            {
                SetGeneralParameters(__FAT32BootSector.bpb.sectors);
            }
            else
            {
                SetGeneralParameters(__FAT32BootSector.bpb.large_sectors);
            }
        }
    }
}
