/*
 * A quick partition-table check that tests only the boot signature at offset 0x1FE of a buffer of
 * at least 512 bytes and reports LooksLike or Invalid.
 */
using Common;
using System;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace NetFSTools
{
    [Serializable]
    public class MBRValidator : FSStructureValidator
    {
        public MBRValidator() { }
        /// <summary>
        /// The serialization constructor reads nothing from info or context.
        /// </summary>
        public MBRValidator(SerializationInfo info, StreamingContext context) : base() { }

        public override EStructureClass Class
        {
            get
            {
                return EStructureClass.PartitionFS;
            }
        }

        public override EStructureComplexity Complexity
        {
            get
            {
                return EStructureComplexity.Simple;
            }
        }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
        {
            if (data.Size < 512)
                throw new Exception(Str.Get("Exception_InvalidValidatorUsage"));

            // Marshal.ReadInt16 returns a signed value, so the cast to UInt16 is what lets it
            // equal 0xAA55; read in native order, bytes 0x55 then 0xAA on a little-endian host
            // give 0xAA55. Buffers under 512 bytes throw instead of returning Invalid.
            var signature = Marshal.ReadInt16(data.Data, 0x1FE);
            if ((UInt16)signature != 0xAA55)
                return EStructureValidationStatus.Invalid;

            return EStructureValidationStatus.LooksLike;
        }
    }
}
