/*
 * Builds the two parallel lines of the header's sources block: one holds twelve fixed short keys
 * and the other the matching values, taken from Sources through PreprocessData inside Try, with
 * empty values for keys that have no source.
 */
namespace EWFLib.Sections
{
    using System;
    using System.Linq;

    /// <summary>
    /// Represents an EWF header section.
    /// </summary>
    internal partial class EWFHeaderSection : EWFSection
    {
        /// <summary>
        /// Item1 is the joined keys and Item2 the joined values; they use the same separator, so
        /// field i of one pairs with field i of the other.
        /// </summary>
        private Tuple<string, string> MakeSources()
        {
            string[] keys = new string[]
            {
                "p"
                , "n"
                , "id"
                , "ev"

                , "tb"
                , "lo"
                , "po"
                , "ah"
                , "sh"
                , "gu"
                , "pgu"
                , "aq"
            };

            // Must stay index-aligned with keys: the value at position i belongs to key i, so
            // both arrays need twelve entries in the same order.
            string[] values = new string[]
            {
                ""
                , ""
                , Try<string>(() => PreprocessData(Sources.Identifier))
                , Try<string>(() => PreprocessData(Sources.EvidenceNumber))

                , Try<string>(() => PreprocessData(Sources.TotalBytes))
                , Try<string>(() => PreprocessData(Sources.LogicalOffset))
                , Try<string>(() => PreprocessData(Sources.PhysicalOffset))
                , Try<string>(() => PreprocessData(Sources.AcquireHash))
                , ""
                , Try<string>(() => PreprocessData(Sources.GUID))
                , ""
                , Try<string>(() => PreprocessData(Sources.AcquiredDate))
            };

            // Turns any null into an empty string, so every field is a string.
            values = values.Select(x => x ?? "").ToArray();
            
            // With twelve entries, each joined line holds eleven __Tab separators.
            return new Tuple<string, string>(string.Join(__Tab.ToString(), keys), string.Join(__Tab.ToString(), values));
        }
    }
}
