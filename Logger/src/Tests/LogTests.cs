using System.Collections.Generic;
using NUnit.Framework;

namespace Logger.Tests
{
  [TestFixture]
  public class LogTests
  {
    [Test]
    public void WriteLineReachesTheLogCatcher()
    {
      var caught = new List<LogEntry>();
      LogCatcher.Instance.Attach(caught.Add);
      try
      {
        Log.WriteLine("Sub", LogSeverity.Warning, "x {0}", 1);
      }
      finally
      {
        LogCatcher.Instance.Detach();
      }
      Assert.IsTrue(Log.IsAvailable);
      Assert.AreEqual("x 1", caught[caught.Count - 1].Message);
      Assert.AreEqual(LogSeverity.Warning, caught[caught.Count - 1].Severity);

      var history = new List<LogEntry>();
      LogCatcher.Instance.Attach(history.Add);
      LogCatcher.Instance.Detach();
      Assert.AreEqual("Sub", history[history.Count - 1].SubSystem);
    }
  }
}
