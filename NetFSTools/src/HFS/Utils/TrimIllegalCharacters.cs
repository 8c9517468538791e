/*
 * Removes every occurrence of each character .NET reports as invalid in file names, then in paths;
 * a null name throws on the first Replace.
 */
using System;
using System.IO;
using System.Linq;

namespace NetFSTools.HFS.Utils
{
    public static class TrimIllegalCharacters
    {
        public static string Trim(string origName)
        {
            string trimmed = System.IO.Path.GetInvalidFileNameChars().Aggregate<char, string>(origName, (string current, char c) => current.Replace(c.ToString(), ""));
            return System.IO.Path.GetInvalidPathChars().Aggregate<char, string>(trimmed, (string current, char c) => current.Replace(c.ToString(), ""));
        }
    }
}
