/*
 * Maps each FilterType to display text looked up through Str.Get with a fixed key. It also maps
 * display text back to a FilterType by trying each enum value in turn.
 */
using System;
using Common;

namespace GUILib.Controls.EntityMatching.Enums
{
    public static class FilterTypeExtensions
    {
        public static String GetString(this FilterType type)
        {
            switch (type)
            {
                case FilterType.Size:
                    return Str.Get("FilterType_Size");
                case FilterType.FirstBytes:
                    return Str.Get("FilterType_FirstBytes");
                case FilterType.AccessDate:
                    return Str.Get("FilterType_AccessDate");
                case FilterType.CreateDate:
                    return Str.Get("FilterType_CreateDate");
                case FilterType.ModifyDate:
                    return Str.Get("FilterType_ModifyDate");
                case FilterType.Hash:
                    return Str.Get("FilterType_Hash");
                // The Hidden filter is shown under the file-attributes text key.
                case FilterType.Hidden:
                    return Str.Get("FilterType_FileAttributes");
                case FilterType.AlternativeDataStream:
                    return Str.Get("FilterType_AlternativeDataStream");
                case FilterType.BlackWhiteHashSet:
                    return Str.Get("FilterType_HashSet");
                case FilterType.ExistingFiles:
                    return Str.Get("FilterType_AlreadyExists");
                default:
                    // Reached for any FilterType value without a case above.
                    throw new NotSupportedException("filter {0} is not implemented.");
            }
        }


        /// <summary>
        /// Walks Enum.GetValues in ascending underlying-value order and returns the first value
        /// whose display text equals str exactly. A value with no case in GetString throws from
        /// inside the loop, and text that matches nothing throws NotImplementedException.
        /// </summary>
        public static FilterType GetFilterTypeByString(this String str)
        {
            foreach (FilterType type in (FilterType[])Enum.GetValues(typeof(FilterType)))
            {
                if (str == type.GetString())
                {
                    return type;
                }
            }
            throw new NotImplementedException(str);
        }

    }
}
