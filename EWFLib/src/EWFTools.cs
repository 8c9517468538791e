/*
 * Maps the byte-backed EWFCompresseionLevel onto EWFCompressionMode, member by member, for None,
 * Fast and Best.
 */
using ATADevices.EWFImageFile;

namespace EWFLib
{
    public class EWFTools
    {
        public static EWFCompressionMode ConvertCompression(EWFCompresseionLevel compressionMode)
        {
            switch (compressionMode)
            {
                case EWFCompresseionLevel.None:
                    return EWFCompressionMode.None;
                case EWFCompresseionLevel.Fast:
                    return EWFCompressionMode.Fast;
                case EWFCompresseionLevel.Best:
                    return EWFCompressionMode.Best;
                // A byte cast to EWFCompresseionLevel can hold any value from 0 to 255, so
                // anything outside 0 to 2 ends here as Invalid.
                default:
                    return EWFCompressionMode.Invalid;
            }
        }
    }
    public enum EWFCompresseionLevel : byte
    {
        None = 0,
        Fast = 1,
        Best = 2
    }
}
