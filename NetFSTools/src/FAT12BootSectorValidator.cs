/*
 * Classifies a boot sector as FAT12 when the shared FAT checks pass and the cluster count they
 * compute lies between 1 and 4084.
 */
using System;
using System.Runtime.Serialization;

namespace NetFSTools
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
        public override EStructureValidationStatus Validate(Common.Segment data, FSScannerContext context, ref UInt32 tagValue)
        {
            if (base.Validate(data, context, ref tagValue) != EStructureValidationStatus.LooksLike)
            {
                return EStructureValidationStatus.Invalid;
            } //-- if
            // __FATClusters is filled by the base Validate call just above, so this test must
            // follow it; no boot-signature check is made here, and a match returns Valid.
            if (__FATClusters != 0 && 
                __FATClusters < 4085)
            {
                return EStructureValidationStatus.Valid;
            }
            else
            {
                return EStructureValidationStatus.Invalid;
            }
        } //-- Validate
    } //-- FAT12BootSectorValidator
}
