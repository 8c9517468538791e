/*
 * Checks that a "sub" category, with only a root record and no children, serializes back to
 * exactly the lines it was parsed from, including the trailing space in "1 ".
 */
using System.Linq;
using EWFLib.L01.Sections.Categories;
using EWFLib.L01.Sections.Categories.Subjects;
using NUnit.Framework;

namespace EWFLib.Tests.L01.Categories
{
    internal class SubjectsCategoryTest
    {
        [Test]
        public void ParseAndSerialize()
        {
            var lines = new System.Collections.Generic.List<string>
            {
                "sub",
                "0\t1",
                "p\tn\tid\tnu\tco\tgu",
                "0\t0",
                "\t\t\t\t1 \t00000000000000000000000000000000"
            };

            // The flag is true here, as for the categories with a count line and entry records.
            Assert.That(
                CategoryParser.Parse<SubjectsCategory>(lines.GetEnumerator(), "sub", true, t => new SubjectsCategory(t))
                    .Serialize().ToList(),
                Is.EquivalentTo(lines));
        }
    }
}
