/*
 * Recognises JFIF-style JPEG data and .jpg or .jpeg names. Validate reads four bytes at offset 6,
 * where 4A 46 49 46 ('JFIF') read as 0x4649464A on a little-endian machine. Bytes 0..5 are not
 * checked.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools
{
    [Serializable]
    public class JpegValidator : BaseFileSignatureValidator
    {
        public JpegValidator()
        {
        }
        public JpegValidator(SerializationInfo info, StreamingContext context)
        {
        }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref UInt32 tagValue)
        {
	        UInt32 tag = (UInt32)Marshal.ReadInt32(data.Data, 0x06);

            if (tag == 0x4649464A) // Offset: 0x06, 4A 46 49 46 | JFIF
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
            // Both suffixes are matched after lower-casing, so 'A.JPEG' passes.
            return lower.EndsWith(".jpg") || lower.EndsWith(".jpeg");
        }

    } //-- JpegValidator
}
