/*
 * Wraps a FAT32 boot sector. The constructor runs FAT32BootSectorValidator on the segment and
 * throws if it reports Invalid. It then copies the segment into an Sfat32BootSector structure,
 * which Initialize reads to record the sector count.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools.FAT
{
    public class FAT32BootSector : FATBootSector
    {
        private FATStruc.Sfat32BootSector __FAT32BootSector;

        public FAT32BootSector(Segment bootSector) : base(FATType.FAT32)
        {
            if (!IsValid(bootSector))
                throw new Exception(Str.Get("FATException_FAT32InvalidBootSector"));

            __FAT32BootSector =
                (FATStruc.Sfat32BootSector)Marshal.PtrToStructure(bootSector.Data,
                    typeof(FATStruc.Sfat32BootSector));
        }

        /// <summary>
        /// A LooksLike result counts as valid here; only Invalid returns false. The validator
        /// receives a null context.
        /// </summary>
        public static bool IsValid(Segment bootSector)
        {
            FAT32BootSectorValidator __Validator = new FAT32BootSectorValidator();
            uint tagValue = 0;
            if (__Validator.Validate(bootSector, null, ref tagValue) == EStructureValidationStatus.Invalid)
                return false;

            return true;
        }

        public override void Initialize()
        {
            // When the 16-bit sectors field is zero, the 32-bit large_sectors field supplies the
            // count.
            if (__FAT32BootSector.bpb.sectors != 0)
                SetGeneralParameters(__FAT32BootSector.bpb.sectors);
            else
                SetGeneralParameters(__FAT32BootSector.bpb.large_sectors);
        }
    }
}
