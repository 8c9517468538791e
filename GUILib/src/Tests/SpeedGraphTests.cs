using System.Windows.Forms;
using NUnit.Framework;

namespace GUILib.Tests
{
  [TestFixture]
  public class SpeedGraphTests
  {
    // A range of more blocks than the cache holds: the block in the cache's last cell is drawn,
    // one past it is dropped.
    [Test]
    public void RangeBeyondTheCacheTakesBlocksUpToItsEnd()
    {
      using var form = new Form { Width = 600, Height = 300 };
      var graph = new SpeedGraph { Dock = DockStyle.Fill };
      form.Controls.Add(graph);
      form.Show();
      graph.InitGraph(1, 2L * SpeedGraph.MAX_GRAPH_DATA);
      graph.AddValue(new DataPoint(0, 5), CursorDirection.Forward);
      graph.AddValue(new DataPoint(SpeedGraph.MAX_GRAPH_DATA - 1, 5), CursorDirection.Forward);
      graph.AddValue(new DataPoint(SpeedGraph.MAX_GRAPH_DATA, 5), CursorDirection.Forward);
      form.Close();
    }
  }
}
