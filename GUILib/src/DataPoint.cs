/*
 * Pairs a long X position with an int Value in one small struct.
 */
namespace GUILib
{
    [System.Diagnostics.DebuggerDisplay("{X}, {Value}")]
    public struct DataPoint
    {
        public int Value;
        public long X;
        public DataPoint(long x, int value)
        {
            X = x;
            Value = value;
        }
    }
}
