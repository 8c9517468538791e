/*
 * Recognises BMP files by comparing the first two bytes with a constant, and by a .bmp extension
 * in any letter case.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools.FileValidators
{
    [Serializable()]
    public class BmpValidator : BaseFileSignatureValidator
    {
        public BmpValidator()
        { }

        public BmpValidator(SerializationInfo info, StreamingContext context)
        { }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
        {
            // ReadInt16 reads in the host's byte order, so the constant is written for a
            // little-endian host. The segment needs at least two bytes.
            if ((UInt16)Marshal.ReadInt16(data.Data) == 0x4D42)
                return EStructureValidationStatus.LooksLike;

            return EStructureValidationStatus.Invalid;
        }

        public override bool CheckFileNameExtension(string fileName)
        {
            return fileName.ToLower().EndsWith(".bmp");
        }
    }
}
