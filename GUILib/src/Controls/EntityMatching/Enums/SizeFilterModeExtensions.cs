/*
 * Gives each SizeFilterMode its display text via Str.Get and finds the mode for a given display
 * text, as the size filter's mode combo box needs.
 */
using System;
using Common;

namespace GUILib.Controls.EntityMatching.Enums
{
    public static class SizeFilterModeExtensions
    {
        public static String GetString(this SizeFilterMode mode)
        {
            switch (mode)
            {
                case SizeFilterMode.MoreThan:
                    return Str.Get("FilterMode_Size_MoreThan");
                case SizeFilterMode.LessThan:
                    return Str.Get("FilterMode_Size_LessThan");
                case SizeFilterMode.Between:
                    return Str.Get("FilterMode_Size_Between");
                case SizeFilterMode.Equals:
                    return Str.Get("FilterMode_Size_Equals");
                default:
                    throw new NotSupportedException("Size filter mode {0} is not implemented.");
            }
        }

        /// <summary>
        /// A plain static method, not an extension; it returns the first mode in enum order whose
        /// text equals str and throws NotImplementedException when none does.
        /// </summary>
        public static SizeFilterMode GetModeByString(String str)
        {
            foreach (SizeFilterMode type in (SizeFilterMode[])Enum.GetValues(typeof(SizeFilterMode)))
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
