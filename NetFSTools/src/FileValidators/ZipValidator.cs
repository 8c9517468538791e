/*
 * Recognises ZIP archives by a 16-bit constant at offset 0, and by a .zip extension in any letter
 * case.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools.FileValidators
{
    [Serializable()]
    public class ZipValidator : BaseFileSignatureValidator
    {
        public ZipValidator()
        { }

        public ZipValidator(SerializationInfo info, StreamingContext context)
        { }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
        {
            // Only two bytes are compared, read in the host's byte order, so any data with these
            // leading bytes matches.
            if ((UInt16)Marshal.ReadInt16(data.Data) == 0x4B50)
                return EStructureValidationStatus.LooksLike;

            return EStructureValidationStatus.Invalid;
        }

        public override bool CheckFileNameExtension(string fileName)
        {
            return fileName.ToLower().EndsWith(".zip");
        }
    }
}
