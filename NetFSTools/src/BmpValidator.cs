/*
 * Recognises BMP data by its first two bytes and BMP names by extension. Validate reads a 16-bit
 * value at offset 0, so on a little-endian machine the bytes 42 4D ('BM') read as 0x4D42. A match
 * yields LooksLike and anything else Invalid.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools
{
    [Serializable]
    public class BmpValidator : BaseFileSignatureValidator
    {
        public BmpValidator()
        {
        }
        public BmpValidator(SerializationInfo info, StreamingContext context)
        {
        }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref UInt32 tagValue)
        {
            UInt16 tag = (UInt16)Marshal.ReadInt16(data.Data);

            if (tag == 0x4D42) // 'BM'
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
            // Lower-casing first makes the test case-insensitive, so 'PHOTO.BMP' matches.
            return fileName.ToLower().EndsWith(".bmp");
        }

    } //-- BmpValidator
}
