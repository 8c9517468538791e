using System;
using System.Windows.Forms;
using Common;

namespace DSEthernetUpdate
{
    /// <summary>
    /// Shows a long operation's progress on MainForm's ProgressBar. The update runs on the UI
    /// thread, so each change repaints the bar at once.
    /// </summary>
    class FirmwareProgressBar : ILongOperationThread
    {
        private readonly ProgressBar __ProgressBar;

        public FirmwareProgressBar(ProgressBar progressBar)
        {
            __ProgressBar = progressBar;
        }

        public bool IsAborted { get; set; }

        public int Progress
        {
            get { return __ProgressBar.Value; }
            set
            {
                __ProgressBar.Value = value;
                __ProgressBar.Refresh();
            }
        }

        public void UpdateDescription(string newDescr)
        {
        }
    }
}
