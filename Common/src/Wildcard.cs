/*
 * Regex built from a shell-style wildcard that must match the whole input.
 */
using System.Text.RegularExpressions;

namespace Common
{
    public class Wildcard : Regex
    {
        public Wildcard(string pattern)
            : base(WildcardToRegex(pattern))
        {
        }

        public Wildcard(string pattern, RegexOptions options)
            : base(WildcardToRegex(pattern), options)
        {
        }

        public static string WildcardToRegex(string pattern)
        {
            if (pattern == null)
            {
                return "";
            }
            // Escaping first makes every other character literal: "*.txt" gives "^.*\.txt$". A
            // null pattern gives an empty regex, which matches any input.
            return "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        }
    }
}
