/*
 * Classifies a boot sector as FAT16 when the shared checks pass, the computed cluster count lies
 * in 4085..65524, and an extended boot signature 0x29 is found.
 */
using System;
using System.Runtime.Serialization;

namespace NetFSTools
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
        public override EStructureValidationStatus Validate(Common.Segment data, FSScannerContext context, ref UInt32 tagValue)
        {
            if (base.Validate(data, context, ref tagValue) != EStructureValidationStatus.LooksLike)
            {
                return EStructureValidationStatus.Invalid;
            } //-- if
            // The count read here was stored on this same instance by base.Validate, so the two
            // calls must stay in this order.
            if (__FATClusters >= 4085 && __FATClusters < 0xFFF5 && CheckBootSignature(data))
            {
                return EStructureValidationStatus.LooksLike;
            }
            else
            {
                return EStructureValidationStatus.Invalid;
            }
        } //-- Validate
    } //-- FAT16BootSectorValidator
}
