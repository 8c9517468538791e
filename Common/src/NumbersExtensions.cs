/*
 * Exclusive range check for Int16: InRange(5, 5, 10) is false.
 */
using System;

namespace Common
{
    public static class NumbersExtensions
    {
        public static Boolean InRange(this Int16 value, Int16 min, Int16 max)
        {
            return value > min && value < max;
        }
    }
}
