/*
 * Tests the "rec" category. It has only the id, a column-name line and one value row, and it is
 * parsed with the flag set to false. One test reads TotalBytes from the tb column and checks the
 * round trip. The other builds a category from column names alone and checks its serialized form.
 */
using EWFLib.L01.Sections.Categories;
using EWFLib.L01.Sections.Categories.Records;
using NUnit.Framework;
using System.Collections.Generic;
using System.Linq;

namespace EWFLib.Tests.L01.Categories
{
    internal class RecordsCategoryTest
    {
        [Test]
        public void ParseAndSerialize()
        {
            var lines = new List<string>
            {
                "rec",
                "tb\tcl\tn\tfp\tpg\tlg\tig\tcd\twd\tmd\tad",
                "261992470\t\t\t\t00000000000000000000000000000000\t00000000000000000000000000000000\t00000000000000000000000000000000\t\t\t\t"
            };

            var records = CategoryParser.Parse<RecordsCategory>(
                lines.GetEnumerator(),
                "rec",
                false,
                t => new RecordsCategory(t));

            Assert.Multiple(() =>
            {
                Assert.That(records.TotalBytes, Is.EqualTo(261992470));

                Assert.That(records.Serialize().ToList(), Is.EquivalentTo(lines));
            });
        }

        [Test]
        public void InitNewAndSerialize()
        {
            // Seven columns give a value row of "100" followed by six tabs and six empty fields.
            // Every column except tb is left unset.
            var record = new RecordsCategory(new List<string> { "tb", "cl", "n", "fp", "pg", "lg", "ig" })
            {
                TotalBytes = 100
            };

            var actual = record.Serialize().ToList();

            var expected = new List<string>
            {
                record.CategoryId,
                "tb\tcl\tn\tfp\tpg\tlg\tig",
                "100\t\t\t\t\t\t",
            };

            Assert.That(actual, Is.EquivalentTo(expected));
        }
    }
}
