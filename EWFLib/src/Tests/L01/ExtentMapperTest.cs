/*
 * Checks how ExtentMapper joins separate extents into one continuous logical range. The size is
 * the sum of the extent sizes. A logical offset maps to the extent that holds it plus the offset
 * inside that extent. An appended extent that starts where the last one ends is merged into it.
 */
namespace EWFLib.Tests.L01;

using System.Collections.Generic;

using EWFLib.L01;
using EWFLib.L01.Sections.Categories.FileEntries;

using NUnit.Framework;

internal class ExtentMapperTest
{
    [Test]
    public void SizeIsCorrect()
    {
        var mapper = new ExtentMapper(new List<BinaryExtent>
        {
          new BinaryExtent(0, 100),
          new BinaryExtent(200, 5),
          new BinaryExtent(250, 10)
        });

        Assert.That(mapper.Size, Is.EqualTo(115));
    }

    [Test]
    public void GetExtent()
    {
        var extents = new List<BinaryExtent>
        {
          new BinaryExtent(0, 100),
          new BinaryExtent(200, 5),
          new BinaryExtent(250, 10)
        };

        var mapper = new ExtentMapper(extents);

        var (extent1, offsetInExtent1) = mapper.GetExtent(90);
        Assert.Multiple(() =>
        {
            Assert.That(extent1, Is.EqualTo(extents[0]));
            Assert.That(offsetInExtent1, Is.EqualTo(90));
        });

        // Offset 101 is past the first extent's 100 bytes, so it lands 1 byte into the second
        // extent.
        var (extent2, offsetInExtent2) = mapper.GetExtent(100 + 1);
        Assert.Multiple(() =>
        {
            Assert.That(extent2, Is.EqualTo(extents[1]));
            Assert.That(offsetInExtent2, Is.EqualTo(1));
        });

        // The sizes total 115, so offset 180 lies past the end and no extent is found.
        var (extent3, _) = mapper.GetExtent(100 + 80);
        Assert.That(extent3, Is.Null);
    }

    [Test]
    public void AppendedExtentMergesWithLastIfContinuous()
    {
        var mapper = new ExtentMapper(new List<BinaryExtent>
        {
          new BinaryExtent(0, 100),
          new BinaryExtent(200, 5),
          new BinaryExtent(250, 10)
        });

        mapper.AppendExtent(new BinaryExtent(260, 100));
        // The last extent ends at 250 + 10 = 260, where the new one starts, so they merge into
        // (250, 110), and logical offset 110 falls inside the merged extent.
        var (extent2, _) = mapper.GetExtent(110);

        Assert.That(extent2, Is.EqualTo(new BinaryExtent(250, 110)));
    }
}
