/*
 * Tests parsing, entry properties and serialization of a small "perm" category. SetUp parses the
 * fixture before each test, so no test sees another test's changes. A test case source checks the
 * root and its first child with the same assertions.
 */
using EWFLib.L01.Sections.Categories;
using EWFLib.L01.Sections.Categories.FileEntries;
using EWFLib.L01.Sections.Categories.Permissions;
using NUnit.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EWFLib.Tests.L01.Categories
{
    internal class PermissionsCategoryTest
    {
        /// <summary>
        /// A root record after "0\t1" and one child record after "0\t0". Both have "1" in the p
        /// column and "10" in the pr column.
        /// </summary>
        private readonly List<string> __Lines = new List<string>()
        {
            "perm",
            "1\t1",
            "p\tn\ts\tpr\tnta\tnti",
            "0\t1",
            "1\t\t\t10\t\t",
            "0\t0",
            "1\t\t\t10\t\t"
        };

        private PermissionsCategory __Category;

        [SetUp]
        public void DoBeforeEach()
        {
            __Category = CategoryParser.Parse<PermissionsCategory>(
                __Lines.GetEnumerator(),
                "perm",
                true,
                t => new PermissionsCategory(t));
        }

        [Test]
        public void CheckCategoryInfo()
        {
            Assert.Multiple(() =>
            {
                Assert.That(__Category.EntriesCount, Is.EqualTo(1));
                // The test expects 1 for EntriesCount, and the string "1" for Unknown, from the
                // "1\t1" line.
                Assert.That(__Category.Unknown, Is.EqualTo("1"));


                Assert.That(__Category.Types, Is.EquivalentTo(new List<string> { "p", "n", "s", "pr", "nta", "nti" }));
            });
        }

        [TestCaseSource(nameof(GiveDataForPermissionsCategoryParsingTest))]
        public void CheckEntryInfo(Func<PermissionsCategory, PermissionsCategoryEntry> getEntry, int expectedEntriesSize)
        {
            var entry = getEntry(__Category);

            Assert.Multiple(() =>
            {
                Assert.That(entry.Entries.Size, Is.EqualTo(expectedEntriesSize));
                // Both the root and the child must report the same IsParent value that the
                // Directory entry type gives.
                Assert.That(entry.IsParent, Is.EqualTo(FilesCategoryEntryType.Directory.GetIsParent()));
                Assert.That(entry.PropertyType, Is.EqualTo("10"));
            });
        }

        [Test]
        public void Serialize()
        {
            Assert.That(__Category.Serialize().ToList(), Is.EquivalentTo(__Lines));
        }

        /// <summary>
        /// Two cases: the root with 1 child, and that child with 0. These match the second numbers
        /// of the "0\t1" and "0\t0" lines.
        /// </summary>
        private static IEnumerable<TestCaseData> GiveDataForPermissionsCategoryParsingTest()
        {
            yield return new TestCaseData(new Func<PermissionsCategory, PermissionsCategoryEntry>(category => category.RootEntry), 1)
                .SetName("RootEntry");

            yield return new TestCaseData(new Func<PermissionsCategory, PermissionsCategoryEntry>(category => category.RootEntry.Entries.All.First()), 0)
                .SetName("FirstChildEntry");
        }
    }
}
