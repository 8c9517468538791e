/*
 * Holds one integer graph point with a flag marking whether it is valid.
 */
namespace GUILib.Controls
{
    public class GraphDiagramPoint
    {
        public GraphDiagramPoint(long x, long y) : this(x, y, true) { }
        public GraphDiagramPoint(long x, long y, bool isValid)
        {
            X = x;
            Y = y;
            IsValid = isValid;
        }

        public long X { get; set; }
        public long Y { get; set; }
        public bool IsValid { get; set; }

        /// <summary>
        /// Equality uses only X and Y, so points that differ only in IsValid compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as GraphDiagramPoint;
            return other != null && X == other.X && Y == other.Y;
        }

        /// <summary>
        /// Hashes the same two fields as Equals, which keeps the two consistent.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -665186484;
            hashCode = hashCode * -1521134295 + X.GetHashCode();
            hashCode = hashCode * -1521134295 + Y.GetHashCode();
            return hashCode;
        }
    }

}
