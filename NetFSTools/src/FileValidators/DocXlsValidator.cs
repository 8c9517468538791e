/*
 * Recognises .doc and .xls files by comparing the first four bytes with a constant, and by either
 * extension in any letter case.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools.FileValidators
{
    [Serializable()]
    public class DocXlsValidator : BaseFileSignatureValidator
    {
        public DocXlsValidator()
        { }

        public DocXlsValidator(SerializationInfo info, StreamingContext context)
        { }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
        {
            // The 32-bit read covers only the first four of the eight bytes listed, taken in the
            // host's byte order, so the last four are not checked.
            if (Marshal.ReadInt32(data.Data, 0x00) == -535703600)    // D0-CF-11-E0-A1-B1-1A-E1
                return EStructureValidationStatus.LooksLike;

            return EStructureValidationStatus.Invalid;
        }

        public override bool CheckFileNameExtension(string fileName)
        {
            // The name is lowered once so both suffix tests share it.
            string fileNameInLower = fileName.ToLower();

            return fileNameInLower.EndsWith(".doc") || fileNameInLower.EndsWith(".xls");
        }
    }
}
