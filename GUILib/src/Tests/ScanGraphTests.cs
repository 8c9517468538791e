using System.Drawing;
using System.Windows.Forms;
using NUnit.Framework;

namespace GUILib.Tests
{
  [TestFixture]
  public class ScanGraphTests
  {
    class ClickableGraph : ScanGraph
    {
      public void ClickAt(int x)
      {
        OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, x, 10, 0));
        OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, x, 10, 0));
      }
    }

    // A form holds the graph; data comes through its interface, the form is resized and the graph
    // paints the native bitmap at its new size; a click reports the record under the pointer, none
    // past the data.
    [Test]
    public void ClickAfterResizeReportsTheRecordUnderThePointer()
    {
      using var form = new Form { Width = 300, Height = 200 };
      var graph = new ClickableGraph { Dock = DockStyle.Fill };
      form.Controls.Add(graph);
      form.Show();
      graph.InitOrReinitGraph(8);
      var data = graph.CreateInterface();
      graph.InitOrReinitGraph(8);
      data.ChangeLBA(1000, false);
      for (int i = 0; i < 400; i++)
        data.NewData(i % 150, 0x00FF00);
      form.Width = 600;
      using var shot = new Bitmap(graph.Width, graph.Height);
      graph.DrawToBitmap(shot, new Rectangle(0, 0, graph.Width, graph.Height));
      Assert.AreEqual(Color.Lime.ToArgb(), shot.GetPixel(350, graph.Height - 1).ToArgb());
      GraphRecordArgs clicked = null;
      graph.MouseDataClick += (sender, e) => clicked = e;
      graph.ClickAt(350);
      Assert.AreEqual((MouseButtons.Left, 1000L + 350 * 8, 350 % 150), (clicked.Button, clicked.LBA, clicked.Time));
      clicked = null;
      graph.ClickAt(450);
      Assert.IsNull(clicked);
      form.Close();
    }
  }
}
