/*
 * Observable holder for one LBA shown on the graph's horizontal axis, where -1 marks a label with
 * no value yet. The graph subscribes to PropertyChanged on each label and sets values through
 * Update.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GUILib.Controls.TorvirixGraph
{
    public class LbaLabel : INotifyPropertyChanged
    {
        #region Fields

        private long __Lba;
        #endregion
        #region Ctor

        public LbaLabel(long lba = -1)
        {
            Lba = lba;
        }

        #endregion

        #region Props
        public long Lba
        {
            get => __Lba;
            // Notifies on every assignment, even of the same value, so each Update call reaches
            // the graph's LbaLabelChanged handler.
            set
            {
                __Lba = value;
                OnPropertyChanged();
            }
        }
        #endregion
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        internal void Update(long lbaNumber)
        {
            Lba = lbaNumber;
        }
    }
}
