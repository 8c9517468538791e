/*
 * Splits lists into fixed-size chunks and counts how many chunks a list needs.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    public static class ListExtensions
    {
        public static List<List<T>> Split<T>(this List<T> input, int n = 30)
        {
            Check.Requires(input != null, "list cannot be null");

            List<List<T>> result = new List<List<T>>();

            // Each chunk is a copy of up to n items: 65 items with n = 30 give chunks of 30, 30
            // and 5, and an empty list gives no chunks.
            for (int i = 0; i < input.Count; i += n)
            {
                result.Add(input.GetRange(i, System.Math.Min(n, input.Count - i)));
            }

            return result;
        }

        /// <summary>
        /// get the amount of the list parts
        /// </summary>
        public static int GetListPartsCount<T>(this IList<T> list, int partSize)
        {
            Check.Requires(partSize > 0, "partSize should be greater than zero");

            // Null counts as zero parts, but an empty list reaches the next check and counts as 1,
            // unlike Split, which returns no chunks for it.
            if (list == null)
            {
                return 0;
            }

            int listSize = list.Count;

            if (listSize <= partSize)
            {
                return 1;
            }

            // Rounds up: 65 items with partSize 30 give 2 here, and since 60 < 65 the count
            // becomes 3.
            int res = list.Count() / partSize;

            if (partSize * res < list.Count())
            {
                ++res;
            }

            return res;
        }
    }
}
