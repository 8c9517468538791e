/*
 * Raised when an AFF4 metadata string exceeds its length limit, identifying the field.
 */
using ATADevices.EWFImageFile.Exceptions;

namespace Aff4
{
    public class Aff4MetadataTooLongException : FormatMetadataTooLongException<Aff4MetadataField>
    {
        public Aff4MetadataTooLongException(Aff4MetadataField field) : base(field)
        {
        }
    }
}
