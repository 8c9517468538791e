/*
 * Tests the files category in its tab-separated text form. The first test parses a fixture that
 * starts with the "entry" id and checks the entry count, the root's child count and the column
 * names. It then serializes the category and compares the output with the input lines. The second
 * test builds an empty category, adds one entry by path, and checks that GetFileNames reports
 * exactly that path.
 */
using Common.Logical;
using EWFLib.L01.Sections.Categories;
using EWFLib.L01.Sections.Categories.FileEntries;
using NUnit.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EWFLib.Tests.L01.Categories
{
    internal class FilesCategoryTest
    {
        /// <summary>
        /// Category id, a "6\t1" line, the 34 column names, then one record per entry. Each record
        /// follows a two-number line. The first record's line is "26\t6", matching the 6 children
        /// the test expects under the root, and every later record's line ends in 0.
        /// </summary>
        private readonly List<string> __Lines = new List<string>()
        {
            "entry",
            "6\t1",
            "mid\tls\tbe\tid\tcr\tac\twr\tmo\tdl\tsig\tha\tsha\tent\tsnh\tp\tn\tdu\tlo\tpo\tpm\toes\tspth\topr\tsrc\tsub\tcid\tjq\talt\tep\taq\tcfi\tsg\tea\tlpt",
            "26\t6",
            "AD1C41BB3F1B748C90E484D2F17C139D\t\t0\t\t\t\t\t\t\t\t00000000000000000000000000000000\t0000000000000000000000000000000000000000\tB\t1 \t1\tLogicalEntries\t\t\t\t-1\t\t1 \t\t\t\t\t\t\t\t\t\t00000000000000000000000000000000\t\t",
            "26\t0",
            "580BA30DB842A98E9DF1124047FB606A\t\t1 0 1\t\t1577689768\t1577660400\t1577689768\t\t\t8 1b\tD41D8CD98F00B204E9800998ECF8427E\tDA39A3EE5E6B4B0D3255BFEF95601890AFD80709\tE\t1 \t\tTest\t\t\t\t\t1   80000000ffffffff 80000000ffffffff  43 \t1 \t\t1\t\t\t\t\t\t\t\t00000000000000000000000000000000\t\t",
            "26\t0",
            "A9FBD2DAB10EA8838F6529FA4E4D97A8\t20\t1 1 14\t1\t1577689823\t1577660400\t1577689816\t\t\t8 8\t5DD39CAB1C53C2C77CD352983F9641E1\t0000000000000000000000000000000000000000\tB\t13 TESTFILE.TXT\t\ttestfile.txt\t\t\t286720\t\t1 14 1000 46000 230  43 1 46000 1000 3 1 230 8\t1 \t4194312\t1\t\t\t\t\t\t\t\t00000000000000000000000000000000\t\t",
            "26\t0",
            "AD9965F44604378C9EE0C003FD2314E4\t4096\t1 15 1000\t\t\t\t\t\t\t8 1b\tC90A3A35F185AEC78AC16F114D8648A2\t0000000000000000000000000000000000000000\tB\t1 \t\tVolume Boot\t\t\t\t\t1 1000 1000    53 1  1000 80000000ffffffff 80000000ffffffff  8\t1 \t4194304\t1\t\t\t\t\t\t\t\t00000000000000000000000000000000\t\t",
            "26\t0",
            "D1FE6EB9039E888DA85D20A173CC1CAB\t131072\t1 1015 20000\t\t\t\t\t\t\t8 1b\t7F2F1868C300D65D210349E3FCCFF355\t0000000000000000000000000000000000000000\tB\t1 \t\tPrimary FAT\t\t\t4096\t\t1 20000 20000 1000 8  53 1 1000 20000 80000000ffffffff 80000000ffffffff 8 100\t1 \t4194304\t1\t\t\t\t\t\t\t\t00000000000000000000000000000000\t\t",
            "26\t0",
            "59BB940C19895D89B21447B7D587E732\t131072\t1 21015 1\t\t\t\t\t\t\t8 1b\t7F2F1868C300D65D210349E3FCCFF355\t0000000000000000000000000000000000000000\tB\t1 \t\tSecondary FAT\t4117\t\t135168\t\t1 20000 20000 21000 108  53 1 21000 20000 80000000ffffffff 80000000ffffffff 108 100\t1 \t71303168\t1\t\t\t\t\t\t\t\t00000000000000000000000000000000\t\t",
            "26\t0",
            "70C77635D29EEB8286793E8B7ED76406\t261857280\t1 21016 f9ba000\t\t\t\t\t\t\t8 1b\t2997DD61908D3D180678D31AD5EB42A8\t0000000000000000000000000000000000000000\tB\t1 \t\tUnallocated Clusters\t\t\t282624\t\t1 f9ba000 f9ba000 45000 228  43 2 45000 1000 2 1 228 8 47000 f9b9000 4 f9b9 238 7cdc8\t1 \t6291456\t1\t\t\t\t\t\t\t\t00000000000000000000000000000000\t\t"
        };

        /// <summary>
        /// Same names as the fixture's column header. EquivalentTo is used, so the order is not
        /// checked.
        /// </summary>
        private readonly List<string> __Types = new List<string>()
        {
            "mid", "ls", "be", "id", "cr", "ac", "wr", "mo", "dl", "sig", "ha", "sha", "ent", "snh", "p", "n", "du", "lo", "po", "pm", "oes", "spth", "opr", "src", "sub", "cid", "jq", "alt", "ep", "aq", "cfi", "sg", "ea", "lpt"
        };

        [Test]
        public void ParseAndSerialize()
        {
            // Parses from an enumerator positioned before the "entry" id line. The lambda builds
            // the category from the parsed column names.
            var category = CategoryParser.Parse<FilesCategory>(
                __Lines.GetEnumerator(),
                "entry",
                true,
                t => new FilesCategory(t));

            // Assert.Multiple reports every failing check instead of stopping at the first one.
            Assert.Multiple(() =>
            {
                Assert.That(category.EntriesCount, Is.EqualTo(6));
                Assert.That(category.RootEntry.Entries.Size, Is.EqualTo(6));

                Assert.That(category.Types, Is.EquivalentTo(__Types));

                // EquivalentTo ignores order but counts duplicates. Every record line must come
                // back character for character, including empty fields and trailing spaces, and
                // the repeated "26\t0" lines must appear five times.
                Assert.That(category.Serialize().ToList(), Is.EquivalentTo(__Lines));
            });
        }

        [Test]
        public void CreateFile()
        {
            var since = FilesCategory.Create();

            var now = DateTime.Now;
            // The same timestamp is used for all three DateTime arguments, so only the path is
            // under test.
            var entryInfo = new EntryInfo(now, now, now, false);
            since.CreateEntry("/vasa.txt", entryInfo);

            var files = since.GetFileNames();

            Assert.Multiple(() =>
            {
                Assert.That(files, Has.Count.EqualTo(1));
                // The name comes back with its leading slash, exactly as passed to CreateEntry.
                Assert.That(files, Does.Contain("/vasa.txt"));
            });
        }
    }
}
