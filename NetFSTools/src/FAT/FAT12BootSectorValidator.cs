/*
 * Accepts a segment as FAT12 when the shared FAT boot sector checks report LooksLike and the
 * cluster count is between 1 and 4084.
 */
using System;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools.FAT
{
    [Serializable]
    public class FAT12BootSectorValidator : FATBootSectorValidator
    {
        public FAT12BootSectorValidator()
        {
        }

        public FAT12BootSectorValidator(SerializationInfo info, StreamingContext context)
        {
        }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context,
            ref uint tagValue)
        {
            if (base.Validate(data, context, ref tagValue) != EStructureValidationStatus.LooksLike)
                return EStructureValidationStatus.Invalid;

            // A cluster count of zero is rejected. Unlike the FAT16 and FAT32 validators, a match
            // returns Valid rather than LooksLike, and no boot signature is checked.
            if (__FATClusters != 0 && __FATClusters < 4085)
                return EStructureValidationStatus.Valid;

            return EStructureValidationStatus.Invalid;
        }
    }
}
