/*
 * Matches text against a pattern where '?' matches any one character and '*' matches any run,
 * including an empty one, using a greedy scan that backtracks only to the most recent star; other
 * characters compare exactly and case-sensitively.
 */
namespace Common.Logical
{
    public static class WildcardMatcher
    {
        public static bool WildCompare(string wild, string text)
        {
            int i = 0;
            int j = 0;
            // star holds the pattern index of the last '*' seen and mapping the text position that
            // star currently absorbs up to; -1 means no star yet.
            int star = -1;
            int mapping = -1;

            while (j < text.Length)
            {
                if (i < wild.Length && (wild[i] == '?' || wild[i] == text[j]))
                {
                    i++;
                    j++;
                }
                else if (i < wild.Length && wild[i] == '*')
                {
                    star = i;
                    i++;
                    mapping = j;
                }
                else if (star != -1)
                {
                    // After a mismatch, the last star swallows one more text character and the
                    // rest of the pattern is retried. For "a*c" against "abc", 'c' fails on 'b',
                    // the star takes 'b', and 'c' then matches.
                    i = star + 1;
                    mapping++;
                    j = mapping;
                }
                else
                {
                    return false;
                }
            }

            // Trailing stars can match empty text, so they are skipped before requiring the whole
            // pattern to be used.
            while (i < wild.Length && wild[i] == '*')
            {
                i++;
            }

            return i == wild.Length;
        }
    }
}
