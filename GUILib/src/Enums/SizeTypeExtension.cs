/*
 * Converts SizeType values to display strings from Str.Get and back, and to byte multipliers in
 * decimal or binary form. Parsing relies on GetString, so a string maps back to a unit only when
 * it equals the current Str.Get result exactly.
 */
using Common;
using System;

namespace GUILib.Enums
{
    public static class SizeTypeExtension
    {
        public static string GetString(this SizeType type)
        {
            switch (type)
            {
                case SizeType.Bytes: return Str.Get("Bytes");
                case SizeType.KBytes: return Str.Get("KBytes");
                case SizeType.MBytes: return Str.Get("MBytes");
                case SizeType.GBytes: return Str.Get("GBytes");
                default: throw new NotSupportedException($"Size type {type} is not implemented.");
            }
        }

        /// <summary>
        /// Reverses GetString: tries every defined unit in declaration order and returns the first
        /// whose display string matches exactly; unmatched input throws NotImplementedException.
        /// </summary>
        public static SizeType GetSizeTypeByString(string str)
        {
            foreach (var tsize in (SizeType[]) Enum.GetValues(typeof(SizeType)))
            {
                if (str == tsize.GetString()) { return tsize; }
            }
            throw new NotImplementedException(str);
        }

        /// <summary>
        /// Powers of 1000, e.g. 5 MBytes is 5 × 1,000,000 = 5,000,000 bytes.
        /// </summary>
        public static long GetDecimalMultiplier(this SizeType type)
        {
            switch (type)
            {
                case SizeType.Bytes: return 1;
                case SizeType.KBytes: return 1000;
                case SizeType.MBytes: return 1000*1000;
                case SizeType.GBytes: return 1000*1000*1000;
                default: throw new NotSupportedException($"Size type {type} is not implemented.");
            }
        }

        /// <summary>
        /// Powers of 1024, e.g. MBytes gives 1,048,576.
        /// </summary>
        public static long GetBinaryMultiplier(this SizeType type)
        {
            switch (type)
            {
                case SizeType.Bytes: return 1;
                case SizeType.KBytes: return 1024;
                case SizeType.MBytes: return 1024 * 1024;
                case SizeType.GBytes: return 1024 * 1024 * 1024;
                default: throw new NotSupportedException($"Size type {type} is not implemented.");
            }
        }
    }
}
