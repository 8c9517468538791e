/*
 * Converts strings to and from UTF-16 strings in unmanaged memory for the native structs. Null or
 * empty strings become a zero pointer, which reads back as an empty string.
 */
using System.Runtime.InteropServices;

namespace Aff4
{
    public static class Util
    {
        public static string FromPtr(nint p)
        {
            if (p == IntPtr.Zero)
            {
                return "";
            }

            return Marshal.PtrToStringUni(p)!;
        }

        public static nint ToPtr(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                return Marshal.StringToHGlobalUni(s);
            }

            return IntPtr.Zero;
        }
    }
}
