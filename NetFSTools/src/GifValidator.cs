/*
 * Recognises GIF data by the 'GIF8' bytes at offset 0 and GIF names by extension. On a
 * little-endian machine, the bytes 47 49 46 38 read as 0x38464947. The version bytes that follow
 * are not examined, so 87a and 89a are treated alike.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools
{
    [Serializable]
    public class GifValidator : BaseFileSignatureValidator
    {
        public GifValidator()
        {
        }
        public GifValidator(SerializationInfo info, StreamingContext context)
        {
        }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref UInt32 tagValue)
        {
            UInt32 tag = (UInt32)Marshal.ReadInt32(data.Data, 0x00);

            if (tag == 0x38464947) // Offset: 0x00, 47 49 46 38 | GIF89a or GIF87a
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
            return fileName.ToLower().EndsWith(".gif");
        }

    } //-- GifValidator
}
