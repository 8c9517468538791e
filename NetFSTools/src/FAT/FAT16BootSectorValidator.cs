/*
 * Recognises FAT16 boot sectors by narrowing the shared FAT checks with a cluster-count range and
 * a boot signature check.
 */
using System;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools.FAT
{
    [Serializable]
    public class FAT16BootSectorValidator : FATBootSectorValidator
    {
        public FAT16BootSectorValidator()
        {
        }

        public FAT16BootSectorValidator(SerializationInfo info, StreamingContext context)
        {
        }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context,
            ref uint tagValue)
        {
            if (base.Validate(data, context, ref tagValue) != EStructureValidationStatus.LooksLike)
                return EStructureValidationStatus.Invalid;

            // The range 4085 to 65524 lies between the FAT12 range and the FAT32 lower bound, so
            // any cluster count matches at most one of the three validators.
            if ((__FATClusters >= 4085) && (__FATClusters < 65525) && CheckBootSignature(data))
                return EStructureValidationStatus.LooksLike;

            return EStructureValidationStatus.Invalid;
        }
    }
}
