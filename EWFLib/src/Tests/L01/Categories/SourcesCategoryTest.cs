/*
 * Tests the "srce" category. One test parses a root record with one child source and checks that
 * serializing gives back the same lines. The other fills a new category from lists of device
 * descriptions. It checks that each resulting source keeps the name, location and size of its
 * device, in the same order, along with the evidence number and acquisition time passed to Fill.
 */
using EWFLib.L01.Sections.Categories;
using EWFLib.L01.Sections.Categories.Sources;
using NUnit.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EWFLib.Tests.L01.Categories
{
    internal class SourcesCategoryTest
    {
        /// <summary>
        /// 21 column names, a root record after "0\t1" and a child record after "0\t0". The child
        /// line holds non-ASCII text, which must survive the round trip byte for byte.
        /// </summary>
        private readonly List<string> __Lines = new List<string>
        {
            "srce",
            "1\t1",
            "p\tn\tid\tev\tdo\tloc\tse\tmfr\tmo\ttb\tlo\tpo\tah\tsh\tgu\tpgu\taq\tip\tsi\tma\tdt",
            "0\t1",
            "1\t\t\t\t\t\t\t\t\t\t-1\t-1\t00000000000000000000000000000000\t0000000000000000000000000000000000000000\t00000000000000000000000000000000\t00000000000000000000000000000000\t\t\t\t000000000000\tf",
            "0\t0",
            "\tF\t1\t\t\t\tЉ_0\t\tFlash Disk\t262144000\t-1\t-1\t00000000000000000000000000000000\t0000000000000000000000000000000000000000\t77900B92A58C87C480A30FBC59E31A65\t77900B92A58C87C480A30FBC59E31A65\t\t\t\t000000000000\tr"
        };

        [Test]
        public void ParseAndSerialize()
        {
            var category = CategoryParser.Parse<SourcesCategory>(
                __Lines.GetEnumerator(),
                "srce",
                true,
                t => new SourcesCategory(t));

            Assert.That(category.Serialize().ToList(), Is.EquivalentTo(__Lines));
        }

        [TestCaseSource(nameof(GiveL01SourceDevices))]
        public void Fill(List<L01SourceDevice> entries)
        {
            var category = SourcesCategory.Create();
            const string evidenceNumber = "Evidence number";
            // Unix seconds are formatted as a decimal string. The test only checks that this value
            // is copied unchanged into every source.
            var acquisitionDateTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

            category.Fill(evidenceNumber, acquisitionDateTime, entries);

            var actualSources = category.GetSources().ToList();

            Assert.Multiple(() =>
            {
                Assert.That(category.EntriesCount, Is.EqualTo(entries.Count));
                Assert.That(actualSources, Has.Count.EqualTo(entries.Count));

                // Sources are compared with devices by index, so GetSources must return them in
                // the order they were given to Fill.
                for (var i = 0; i < actualSources.Count; i++)
                {
                    Assert.That(actualSources[i].Name, Is.EqualTo(entries[i].Name));
                    Assert.That(actualSources[i].Location, Is.EqualTo(entries[i].Location));
                    // The source's TotalBytes must equal the device's SizeInBytes, for example
                    // 3000 for the third device.
                    Assert.That(actualSources[i].TotalBytes, Is.EqualTo(entries[i].SizeInBytes));

                    Assert.That(actualSources[i].EvidenceNumber, Is.EqualTo(evidenceNumber));
                    Assert.That(actualSources[i].AcquisitionDateTime, Is.EqualTo(acquisitionDateTime));
                }
            });
        }

        private static IEnumerable<TestCaseData> GiveL01SourceDevices()
        {
            // Cast widens the lists to List<L01SourceDevice> so they match Fill's parameter type.
            // Two disks give sizes 1000 and 2000.
            var disks = Enumerable.Range(1, 2)
                .Select(i => new L01SourceDeviceDisk($"Name {i}", $"Model {i}", $"Serial {i}", $"Location {i}", i * 1_000L))
                .Cast<L01SourceDevice>()
                .ToList();

            // Six image files give sizes 2000 to 12000 in steps of 2000.
            var imageFiles = Enumerable.Range(1, 6)
                .Select(i => new L01SourceDeviceImageFile($"Name {i}", $"/dir_1/dir_2/image_file_{i}.dd", i * 2_000L))
                .Cast<L01SourceDevice>()
                .ToList();

            // Each case passes a whole list as the single test argument.
            yield return new TestCaseData(disks).SetName("Disks");
            yield return new TestCaseData(imageFiles).SetName("ImageFiles");
        }
    }
}
