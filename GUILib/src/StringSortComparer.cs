/*
 * Orders strings by culture-invariant comparison with the StringSort option, placing null before
 * every non-null string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GUILib
{
    public class StringSortComparer : IComparer<string>
    {
        private readonly CompareInfo __CompareInfo = CultureInfo.InvariantCulture.CompareInfo;
        public readonly CompareOptions CompareOptions = CompareOptions.StringSort;
        public int Compare(string? string1, string? string2)
        {
            // Equal strings, including two nulls, return 0 before either null check runs.
            if (string1 == string2)
            {
                return 0;
            }
            else if (string1 == null)
            {
                return -1;
            }
            else if (string2 == null)
            {
                return 1;
            }
            if ((string1 is string stringObj1) && (string2 is string stringObj2))
            {
                // With StringSort, hyphens, apostrophes and other non-alphanumeric symbols sort
                // before letters and digits instead of being nearly ignored.
                return __CompareInfo.Compare(stringObj1, stringObj2, CompareOptions);
            }
            else
            {
                throw new ArgumentException("string1 and string2 should be strings.");
            }
        }
    }
}
