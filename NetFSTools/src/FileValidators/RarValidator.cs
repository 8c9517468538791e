/*
 * Recognises RAR archives by a 32-bit constant at offset 0, and by a .rar extension in any letter
 * case.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools.FileValidators
{
    [Serializable()]
    public class RarValidator : BaseFileSignatureValidator
    {
        public RarValidator()
        { }

        public RarValidator(SerializationInfo info, StreamingContext context)
        { }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
        {
            // Only the first four bytes are compared, in the host's byte order, so any data
            // beginning with them matches.
            if (Marshal.ReadInt32(data.Data, 0x00) == 0x21726152)
                return EStructureValidationStatus.LooksLike;

            return EStructureValidationStatus.Invalid;
        }

        public override bool CheckFileNameExtension(string fileName)
        {
            return fileName.ToLower().EndsWith(".rar");
        }
    }
}
