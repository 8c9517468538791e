using System;
using System.IO;
using Common.VersionPreset;
using NUnit.Framework;

namespace Common.Tests
{
  [TestFixture]
  public class VersionPresetTests
  {
    // FilterBox's export and import: one named string saved with its rename history and read back.
    [Test]
    public void SavedPresetLoadsBackWithItsValue()
    {
      var history = new PropertyVersionSets();
      var set = new PropertyVersionSet();
      set.Add("Filters", new Version(4, 3));
      history.AddSet(set);

      var path = Path.Combine(Path.GetTempPath(), "preset" + Guid.NewGuid().ToString("N") + VersionPresetManager.FILE_EXTENTION);
      try
      {
        var saved = new VersionPresetManager(new Version(1, 0), typeof(string));
        saved.SetAllVersions(history);
        saved.Add("size > 10", "Filters");
        saved.Save(path);

        var loaded = VersionPresetManager.Load(path, new Version(1, 0), history);
        Assert.IsNotNull(loaded);
        Assert.AreEqual(new Version(1, 0), loaded.PresetVersion);
        var data = loaded.Get<string>("Filters", new Version(1, 0));
        Assert.IsTrue(data.Result);
        Assert.AreEqual("size > 10", data.Content);
        Assert.IsFalse(loaded.Get<string>("Other", new Version(1, 0)).Result);
      }
      finally
      {
        File.Delete(path);
      }
    }
  }
}
