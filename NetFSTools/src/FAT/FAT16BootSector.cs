/*
 * Wraps a FAT16 boot sector. The constructor runs FAT16BootSectorValidator on the segment and
 * throws if the result is Invalid. It then copies the raw bytes into an Sfat16BootSector
 * structure, whose BPB fields Initialize later reads to record the sector count.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.FAT
{
    public class FAT16BootSector : FATBootSector
    {
        FATStruc.Sfat16BootSector __FAT16BootSector;

        public FAT16BootSector(Segment bootSector) : base(FATType.FAT16)
        {
            if (!IsValid(bootSector))
                throw new Exception(Str.Get("FATException_FAT16InvalidBootSector"));

            // PtrToStructure reads from the segment's unmanaged pointer, so the segment must hold
            // at least the size of the structure.
            __FAT16BootSector =
                (FATStruc.Sfat16BootSector)Marshal.PtrToStructure(bootSector.Data,
                    typeof(FATStruc.Sfat16BootSector));
        }

        /// <summary>
        /// Any status other than Invalid counts as valid, and the validator is given a null
        /// context.
        /// </summary>
        public static bool IsValid(Segment bootSector)
        {
            FAT16BootSectorValidator __Validator = new FAT16BootSectorValidator();
            uint tagValue = 0;
            if (__Validator.Validate(bootSector, null, ref tagValue) == EStructureValidationStatus.Invalid)
                return false;

            return true;
        }

        public override void Initialize()
        {
            // The 16-bit sectors field is zero when the count does not fit in it; the 32-bit
            // large_sectors field then holds the count.
            if (__FAT16BootSector.bpb.sectors != 0)
                SetGeneralParameters(__FAT16BootSector.bpb.sectors);
            else
                SetGeneralParameters(__FAT16BootSector.bpb.large_sectors);
        }
    }
}
