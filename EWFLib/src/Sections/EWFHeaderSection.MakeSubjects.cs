using System;
using System.Linq;

namespace EWFLib.Sections
{
    /// <summary>
    /// Represents a header section.
    /// </summary>
    partial class EWFHeaderSection : EWFSection
    {
        /// <summary>
        /// Item1 holds the tab-joined keys and Item2 the matching values, in the same order.
        /// </summary>
        private Tuple<string, string> MakeSubjects()
        {
            var keys = new[] { "p", "n", "id", "nu", "co", "gu" };
            // The two leading empty entries keep each value aligned with its key in keys, and a
            // null from Try becomes empty text so Join never writes a missing field.
            var values = new[] { "", "", Try<string>(() => PreprocessData(Subjects.Identifier)), Try<string>(() => PreprocessData(Subjects.Number)), Try<string>(() => PreprocessData(Subjects.Comment)), Try<string>(() => PreprocessData(Subjects.GUID)) }.Select(x => x ?? "").ToArray();

            return new Tuple<string, string>(string.Join($"{__Tab}", keys), string.Join($"{__Tab}", values));
        }
    }
}
