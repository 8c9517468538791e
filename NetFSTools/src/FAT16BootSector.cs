using System;
using System.Runtime.InteropServices;
using Common;
using NetFSTools.FAT;
using static NetFSTools.FAT.FATStruc;

namespace NetFSTools
{
    /// <summary>
    /// FAT16 boot sector. This class provides access to the FAT16 boot sector structure.
    /// </summary>
    public class FAT16BootSector : FATBootSector
    {
        /// <summary>
        /// This is the <see cref="NetFSTools.FAT.FATStruc.Sfat16BootSector"/> structure corresponding to the FAT16 boot
        /// sector.
        /// </summary>
        private Sfat16BootSector __FAT16BootSector;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="bootSector">
        /// This is the <see cref="Common.Segment"/> object representing the boot sector data.
        /// </param>
        public FAT16BootSector(Common.Segment bootSector) : base(NetFSTools.FAT.FATType.FAT16)
        {
            // Validation runs before marshalling so an invalid sector raises an exception rather
            // than yielding a half-read structure.
            if (IsValid(bootSector) == false)
            {
                throw new Exception(Str.Get("FATException_FAT16InvalidBootSector"));
            }

            // Convert the boot sector to a boot sector object.
            __FAT16BootSector = (Sfat16BootSector)Marshal.PtrToStructure(bootSector.Data, typeof(Sfat16BootSector));
        }

        /// <summary>
        /// This method determines if the boot sector specified is a valid FAT16 boot sector.
        /// </summary>
        /// <param name="bootSector">
        /// This is the <see cref="Common.Segment"/> object representing the boot sector.
        /// </param>
        /// <returns>
        /// If the boot sector is valid then this method returns true; otherwise it returns false.
        /// </returns>
        public static bool IsValid(Common.Segment bootSector)
        {
            // Create a FAT16 boot sector validator object.
            FAT16BootSectorValidator Validator = new FAT16BootSectorValidator();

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
            if (__FAT16BootSector.bpb.sectors != 0)
            {
                SetGeneralParameters(__FAT16BootSector.bpb.sectors);
            }
            else
            {
                SetGeneralParameters(__FAT16BootSector.bpb.large_sectors);
            }
        }
    }
}
