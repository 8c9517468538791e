using Common;
using NUnit.Framework;

namespace GUILib.Tests
{
  [TestFixture]
  public class SegmentPatternFillTests
  {
    [Test]
    public void PatternRepeatsAndRestartsAtEachSector()
    {
      using var segment = new Segment(8);
      // "A BC" has an odd digit count, so it is doubled to ABCABC: bytes AB CA BC.
      Assert.IsTrue(SegmentPatternFill.FillSegmentWithPattern(segment, "A BC", true, 4));
      CollectionAssert.AreEqual(new byte[] { 0xAB, 0xCA, 0xBC, 0xAB, 0xAB, 0xCA, 0xBC, 0xAB }, segment.GetByteArray());
    }

    [Test]
    public void WithoutFillAllOnlyOneCopyIsWritten()
    {
      using var segment = new Segment(6);
      segment.FillValue(0x55);
      Assert.IsTrue(SegmentPatternFill.FillSegmentWithPattern(segment, "0102", false, 512));
      CollectionAssert.AreEqual(new byte[] { 1, 2, 0, 0, 0, 0 }, segment.GetByteArray());
    }

    [Test]
    public void NonHexPatternIsRefusedAndLeavesZeros()
    {
      using var segment = new Segment(4);
      segment.FillValue(0x55);
      Assert.IsFalse(SegmentPatternFill.FillSegmentWithPattern(segment, "0G", true, 512));
      CollectionAssert.AreEqual(new byte[4], segment.GetByteArray());
      Assert.IsFalse(SegmentPatternFill.ValidatePattern("12-34"));
    }
  }
}
