namespace ATADevices.EWFImageFile.Exceptions
{
    /// <summary>
    /// Raised when a metadata field of an image format is longer than the format allows.
    /// </summary>
    /// <typeparam name="T">The format's enumeration of metadata fields.</typeparam>
    public class FormatMetadataTooLongException<T> : Exception
    {
        public FormatMetadataTooLongException(T field) : base($"Metadata field {field} is too long")
        {
            Field = field;
        }

        /// <summary>
        /// The field that exceeded its limit.
        /// </summary>
        public T Field { get; }
    }
}
