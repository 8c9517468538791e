/*
 * Classifies a boot sector as FAT32 when the shared checks pass, the computed cluster count is
 * 0xFFF5 (65525) or more, and CheckBootSignature finds 0x29.
 */
using System;
using System.Runtime.Serialization;

namespace NetFSTools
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
        public override EStructureValidationStatus Validate(Common.Segment data, FSScannerContext context, ref UInt32 tagValue)
        {
            if (base.Validate(data, context, ref tagValue) != EStructureValidationStatus.LooksLike)
            {
                return EStructureValidationStatus.Invalid;
            } //-- if
            // There is no upper limit on the count, and the test relies on __FATClusters being set
            // by base.Validate just above.
            if (__FATClusters >= 0xFFF5 && CheckBootSignature(data))
            {
                return EStructureValidationStatus.LooksLike;
            }
            else
            {
                return EStructureValidationStatus.Invalid;
            }
        } //-- Validate
    } //-- FAT32BootSectorValidator
}
