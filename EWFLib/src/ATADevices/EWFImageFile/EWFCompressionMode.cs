/*
 * Lists the compression settings an EWF image can be created with; Invalid marks an unrecognised
 * level.
 */
namespace ATADevices.EWFImageFile
{
    public enum EWFCompressionMode
    {
        None = 0,
        Fast = 1,
        Best = 2,
        Invalid = 3
    }
}
