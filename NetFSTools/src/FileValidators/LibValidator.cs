/*
 * Recognises .lib files by comparing the first four bytes, read as one Int32, with a constant, and
 * by the .lib extension in any letter case.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools.FileValidators
{
    [Serializable()]
    public class LibValidator : BaseFileSignatureValidator
    {
        public LibValidator()
        { }

        public LibValidator(SerializationInfo info, StreamingContext context)
        { }

        public override bool CheckFileNameExtension(string fileName)
        {
            return fileName.ToLower().EndsWith(".lib");
        }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
        {
            // The read uses the host's byte order, and the segment must hold at least four bytes.
            if (Marshal.ReadInt32(data.Data, 0x00) == 1918975009)
                return EStructureValidationStatus.LooksLike;

            return EStructureValidationStatus.Invalid;
        }
    }
}
