using System;
using GUILib.Controls.EntityMatching.Enums;
using NUnit.Framework;

namespace GUILib.Tests
{
  [TestFixture]
  public class FilterTypeExtensionsTests
  {
    // FilterBox orders its sections by display text and maps the text back to the type.
    [Test]
    public void DisplayTextMapsBackToItsType()
    {
      foreach (FilterType type in Enum.GetValues(typeof(FilterType)))
        Assert.AreEqual(type, type.GetString().GetFilterTypeByString());
      Assert.AreEqual(FilterType.CreateDate, FilterType.CTime.GetString().GetFilterTypeByString());
      Assert.Throws<NotImplementedException>(() => "no such filter".GetFilterTypeByString());

      foreach (SizeFilterMode mode in Enum.GetValues(typeof(SizeFilterMode)))
        Assert.AreEqual(mode, SizeFilterModeExtensions.GetModeByString(mode.GetString()));
    }
  }
}
