/*
 * Recognises .lib archives by extension and by their leading bytes. Validate compares only the
 * first four bytes, 21 3C 61 72 ('!<ar'), which read as 0x72613c21 on a little-endian machine. The
 * rest of the '!<arch>' header is not compared.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools
{
    [Serializable]
    public class LibValidator : BaseFileSignatureValidator
    {
        public LibValidator()
        {
        }
        public LibValidator(SerializationInfo info, StreamingContext context)
        {
        }
        public override bool CheckFileNameExtension(string fileName)
        {
            return fileName.ToLower().EndsWith(".lib");
        }
        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref UInt32 tagValue)
        {
            UInt32 tag = (UInt32)Marshal.ReadInt32(data.Data);

            if (tag == 0x72613c21) // Offset: 0x00, 21 3C 61 72 63 68 3E 0A 2F 20 |  !<arch>../
            {
                return EStructureValidationStatus.LooksLike;
            }
            else
            {
                return EStructureValidationStatus.Invalid;
            }
        }

    } //-- LibValidator
}
