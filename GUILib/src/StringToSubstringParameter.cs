/*
 * Describes substring bounds whose ends stay open until an index is set; assigning StartIndex or
 * EndIndexExclusive closes that end for good.
 */
namespace GUILib
{
    public class StringToSubstringParameter
    {
        private int __StartIndex;
        public int StartIndex
        {
            get { return __StartIndex; }
            // Even assigning zero marks the start as bounded.
            set { __StartIndex = value; OpenStart = false; }
        }
        private int __EndIndexExclusive;
        public int EndIndexExclusive
        {
            get { return __EndIndexExclusive; }
            set { __EndIndexExclusive = value; OpenEnd = false; }
        }
        public bool OpenStart { get; private set; } = true;
        public bool OpenEnd { get; private set; } = true;
    }
}
