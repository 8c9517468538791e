/*
 * Recognises JPEG files by a 32-bit constant at offset 6 rather than at the start, and by a .jpg
 * or .jpeg extension.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools.FileValidators
{
    [Serializable()]
    public class JpegValidator : BaseFileSignatureValidator
    {
        public JpegValidator()
        { }

        public JpegValidator(SerializationInfo info, StreamingContext context)
        { }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
        {
            // This compares bytes 6 to 9 and ignores bytes 0 to 5, so the segment needs at least
            // ten bytes.
            if (Marshal.ReadInt32(data.Data, 0x06) == 0x4649464A)
                return EStructureValidationStatus.LooksLike;

            return EStructureValidationStatus.Invalid;
        }

        public override bool CheckFileNameExtension(string fileName)
        {
            string fileNameInLower = fileName.ToLower();

            return fileNameInLower.EndsWith(".jpg") || fileNameInLower.EndsWith(".jpeg");
        }
    }
}
