/*
 * Checks that a value is one of the declared ResizableElementType members, so an integer cast to
 * the enum with no matching member returns false.
 */
using System;

namespace GUILib.Enums
{
    public static class ResizableElementTypeExtension
    {
        public static Boolean IsValid(this ResizableElementType thisType)
        {
            foreach (ResizableElementType type in Enum.GetValues(typeof(ResizableElementType)))
            {
                if(thisType == type)
                    return true;
            }
            return false;
        }
    }
}
