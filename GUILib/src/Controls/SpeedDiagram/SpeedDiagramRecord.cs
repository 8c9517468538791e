using System.Collections.ObjectModel;

namespace GUILib.Controls.SpeedDiagram 
{
    /// <summary>
    /// Запись графика скорости для зоны контроля
    /// </summary>
    public class SpeedDiagramRecord
    {
        private int __HeadNumber;
        /// <summary>
        /// Номер головки
        /// </summary>
        public int HeadNumber
        {
            get { return __HeadNumber; }
        }
        private int __RegionNumber;
        /// <summary>
        /// Номер области
        /// </summary>
        public int RegionNumber
        {
            get { return __RegionNumber; }
        }
        private ObservableCollection<DataPoint> __VisualData;
        /// <summary>
        /// Массив данных для отрисовки графика
        /// </summary>
        public ObservableCollection<DataPoint> VisualData {
            get { return __VisualData; }
            // Replacing the collection after AddRecord does not update the range and speed values
            // already stored in the context.
            set { __VisualData = value; }
        }

        public SpeedDiagramRecord(int headNumber, int regionNumber) {
            __HeadNumber = headNumber;
            __RegionNumber = regionNumber;
            __VisualData = new ObservableCollection<DataPoint>();
        }
    }
}
