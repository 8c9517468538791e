/*
 * Recognises FAT32 boot sectors by requiring, after the shared FAT checks, a cluster count of at
 * least 65525 and a boot signature check.
 */
using System;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools.FAT
{
    [Serializable]
    public class FAT32BootSectorValidator : FATBootSectorValidator
    {
        public FAT32BootSectorValidator()
        {
        }

        public FAT32BootSectorValidator(SerializationInfo info, StreamingContext context)
        {
        }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context,
            ref uint tagValue)
        {
            if (base.Validate(data, context, ref tagValue) != EStructureValidationStatus.LooksLike)
                return EStructureValidationStatus.Invalid;

            // There is no upper bound. For example, a count of 65524 fails here but falls inside
            // the FAT16 range.
            if ((__FATClusters >= 65525) && CheckBootSignature(data))
                return EStructureValidationStatus.LooksLike;

            return EStructureValidationStatus.Invalid;
        }
    }
}
