/*
 * Maps the four HelperCharset values to .NET Encoding instances and back, so a charset kept as an
 * enum can be turned into an encoder when text is read or written, and an encoding can be turned
 * back into the enum.
 */
using System;
using System.Text;

namespace Common
{
    public static class HelperCharsetExtensions
    {
        public static Encoding GetEncoding(this HelperCharset charset)
        {
            switch(charset)
            {
                case HelperCharset.UTF8 : return Encoding.UTF8;
                case HelperCharset.UTF16LE : return Encoding.Unicode;
                case HelperCharset.UTF16BE : return Encoding.BigEndianUnicode;
                case HelperCharset.ASCII : return Encoding.ASCII;
                // Any other value, including an integer cast to HelperCharset that no case
                // matches, throws instead of falling back to a default encoding.
                default : throw new ArgumentOutOfRangeException("charset", charset, null);
            }
        }
        
        /// <summary>
        /// Matches with Encoding.Equals, so an encoding built with other settings than the four
        /// shared instances may match none of them and throw; a null value throws at the first
        /// Equals call.
        /// </summary>
        public static HelperCharset FromEncoding(Encoding value)
        {
            if(value.Equals(Encoding.UTF8)) return HelperCharset.UTF8;
            if(value.Equals(Encoding.Unicode)) return HelperCharset.UTF16LE;
            if(value.Equals(Encoding.BigEndianUnicode)) return HelperCharset.UTF16BE;
            if(value.Equals(Encoding.ASCII)) return HelperCharset.ASCII;
            throw new ArgumentOutOfRangeException("value", value, null);
        }

    }

}
