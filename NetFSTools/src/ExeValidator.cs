/*
 * Recognises executables by the 'MZ' bytes at offset 0 and by extension. On a little-endian
 * machine, the two bytes 4D 5A read as 0x5A4D. Validate returns LooksLike on a match and Invalid
 * otherwise.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools
{
    [Serializable]
    public class ExeValidator : BaseFileSignatureValidator
    {
        public ExeValidator()
        {
        }
        public ExeValidator(SerializationInfo info, StreamingContext context)
        {
        }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref UInt32 tagValue)
        {
            UInt16 tag = (UInt16)Marshal.ReadInt16(data.Data);

            if (tag == 0x5A4D) // Offset: 0x00, 4D 5A | MZ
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
            // Any one of the four suffixes is enough after lower-casing, so 'Driver.SYS' matches.
            return lower.EndsWith(".exe") || lower.EndsWith(".sys") || lower.EndsWith(".dll") || lower.EndsWith(".ocx");
        }

    } //-- ExeValidator
}
