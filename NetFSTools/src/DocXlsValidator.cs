/*
 * Recognises .doc and .xls files by their first four bytes and by extension. On a little-endian
 * machine, the bytes D0 CF 11 E0 read as the 32-bit value 0xE011CFD0. Validate reports LooksLike
 * on a match and Invalid otherwise.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools
{
    [Serializable]
    public class DocXlsValidator : BaseFileSignatureValidator
    {
        public DocXlsValidator()
        {
        }
        public DocXlsValidator(SerializationInfo info, StreamingContext context)
        {
        }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref UInt32 tagValue)
        {
            UInt32 tag = (UInt32)Marshal.ReadInt32(data.Data, 0x00);

            if (tag == 0xE011CFD0) // Offset: 0x00, D0 CF 11 E0 |
            {
                return EStructureValidationStatus.LooksLike;
            }
            else
            {
                return EStructureValidationStatus.Invalid;
            }
        }
        public override bool CheckFileNameExtension(string fileName)
        {
            String lower = fileName.ToLower();
            // Lower-casing once lets both suffix tests ignore case.
            return lower.EndsWith(".doc") || lower.EndsWith(".xls");
        }

    } //-- DocXlsValidator
}
