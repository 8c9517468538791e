/*
 * Shortens strings for display: Truncate cuts at maxLength, and TruncatePath keeps a path's root
 * and tail with "..." between them.
 */
using System;

namespace Common
{
    public static class StringExtensions
    {
        public static string Truncate(this string value, int maxLength)
        {
            if (value != null && value.Length > maxLength)
            {
                return value.Remove(maxLength);
            }
            return value;
        }

        public static string TruncatePath(this string value, int maxLength)
        {
            try
            {
                if (value != null && value.Length > maxLength)
                {
                    string[] parts = value.Split('\\');
                    if (parts.Length > 2)
                    {
                        // A path starting with '\' splits into a leading empty part, so its root
                        // is taken from the next part.
                        string drive = parts[0].Equals(string.Empty) ? parts[1] : parts[0];
                        // i is the length of the prefix "\" + drive + "\...", so the result is
                        // exactly maxLength long: "C:\dir\sub\file.txt" at 15 gives
                        // "\C:\...file.txt".
                        int i = drive.Length + 5;
                        return @"\" + drive + @"\..." + value.Substring(value.Length - maxLength + i);
                    }  
                    return @"\..." + value.Substring(value.Length - maxLength + 4);
                }
                return value;

            }
            catch
            {
                return value.Substring(value.Length - maxLength - 1);
            }
        }
    }
}
