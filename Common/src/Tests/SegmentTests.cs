using System.Linq;
using System.Text;
using NUnit.Framework;

namespace Common.Tests
{
  [TestFixture]
  public class SegmentTests
  {
    [Test]
    public void SliceSharesMemoryAndFillsStayInside()
    {
      using var segment = new Segment(16);
      segment.FillValue(0x11);
      var slice = segment.Slice(4, 8);
      slice.FillZero(2, 2);
      slice.FillFrom(new byte[] { 1, 2 }, -1, 6);
      CollectionAssert.AreEqual(new byte[] { 0x11, 0x11, 0x11, 0x11, 0x11, 0x11, 0, 0, 0x11, 0x11, 1, 2, 0x11, 0x11, 0x11, 0x11 }, segment.GetByteArray());
      Assert.AreSame(segment, slice.ReferencedSegment);
      Assert.Throws<System.ArgumentOutOfRangeException>(() => slice.FillFrom(new byte[3], -1, 6));
      Assert.Throws<System.ArgumentOutOfRangeException>(() => segment.Slice(10, 8));
    }

    [Test]
    public void BitsAreCountedFromTheLowBitOfTheFirstByte()
    {
      using var segment = new Segment(2);
      segment.FillFrom(new byte[] { 0x00, 0x04 });
      ulong index = 0;
      Assert.IsTrue(segment.BitState(10));
      Assert.IsTrue(segment.FindBitFrom(3, true, ref index));
      Assert.AreEqual(10UL, index);
      Assert.IsFalse(segment.FindBitFrom(11, true, ref index));
    }

    [Test]
    public void ACharacterSplitBetweenSegmentsIsDecodedWhole()
    {
      var bytes = Encoding.UTF8.GetBytes("caf\u00e9\nna\u00efve");
      using var first = new Segment(4);
      using var second = new Segment(bytes.Length - 4);
      first.FillFrom(bytes, 4);
      second.FillFrom(bytes.Skip(4).ToArray());
      CollectionAssert.AreEqual(new[] { "caf\u00e9", "na\u00efve" }, new[] { first, second }.DecodeToSequenceLines(Encoding.UTF8));
    }

    [Test]
    public void StrGivesTheKeyWhereNoWpfApplicationRuns()
    {
      Assert.AreEqual("SomeKey", Str.Get("SomeKey"));
      Assert.AreEqual("SomeKey", Str.TryGet("SomeKey"));
    }
  }
}
