/*
 * Recognises a file type from a fixed 4-byte value at the start of the data, and from a ".rar"
 * file name extension matched without regard to case; the class keeps no state, so the
 * serialization constructor has nothing to restore.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools
{
    [Serializable]
    public class RarValidator : BaseFileSignatureValidator
    {
        public RarValidator():base()
        {
        }

        public RarValidator(SerializationInfo info, StreamingContext context):base()
        {
        }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
        {
            // The first four bytes are read as one native-endian 32-bit integer; a match yields
            // only LooksLike.
            if (Marshal.ReadInt32(data.Data) == 0x21726152)
            {
                return EStructureValidationStatus.LooksLike;
            }

            return EStructureValidationStatus.Invalid;
        }

        public override bool CheckFileNameExtension(string fileName)
        {
            return fileName.ToLower().EndsWith(".rar");
        }
    }
}
