/*
 * Recognises executable and library images by a two-byte constant at offset 0, and by any of four
 * extensions.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools.FileValidators
{
    [Serializable()]
    public class ExeValidator : BaseFileSignatureValidator
    {
        public ExeValidator()
        { }

        public ExeValidator(SerializationInfo info, StreamingContext context)
        { }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
        {
            // Only the first 16 bits are compared, read in the host's byte order, so any file
            // starting with those two bytes matches.
            if ((UInt16)Marshal.ReadInt16(data.Data) == 0x5A4D)
                return EStructureValidationStatus.LooksLike;

            return EStructureValidationStatus.Invalid;
        }

        public override bool CheckFileNameExtension(string fileName)
        {
            // Any one of .exe, .sys, .dll or .ocx, in any letter case, is accepted for this
            // signature.
            string fileNameInLower = fileName.ToLower();

            return fileNameInLower.EndsWith(".exe") || fileNameInLower.EndsWith(".sys") ||
                   fileNameInLower.EndsWith(".dll") || fileNameInLower.EndsWith(".ocx");
        }
    }
}
