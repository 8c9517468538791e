using System.Windows.Controls;

namespace GUILib.Controls.SpeedDiagram 
{
    /// <summary>
    /// Логика взаимодействия для SpeedDiagram.xaml
    /// </summary>
    public partial class SpeedDiagram : UserControl
    {
        //Canvas, который отображает линии
        internal Canvas SpeedGraphDiagram {
            get { return Diagram; }
        }
        //Grid, который отображает подписи под чертежом
        internal Grid XAxisCaptions {
            get { return Captions; }
        }
        //UIElementCollection, который отображает коллекцию подписи рядом с графиком
        internal UIElementCollection SpeedCaptions {
            get { return SpeedRanges.Children; }
        }

        public SpeedDiagram()
        {
            // The control is its own DataContext, so bindings inside the XAML resolve against this
            // instance.
            DataContext = this;
            InitializeComponent();
        }
    }
}
