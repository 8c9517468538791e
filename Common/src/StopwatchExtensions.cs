/*
 * Converts a Stopwatch's raw ticks to whole microseconds, truncating: 5000 ticks at a 10 MHz
 * Frequency give 500.
 */
using System.Diagnostics;

namespace Common
{
    public static class StopwatchExtensions
    {
        public static long ElapsedMicroseconds(this Stopwatch watch)
        {
            return (long)(((double)watch.ElapsedTicks / Stopwatch.Frequency) * 1000000.0);
        }

    }
}
