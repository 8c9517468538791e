using System.Printing;
using System.Windows;
using System.Windows.Controls;

namespace GUILib.Dialogs.Printing
{
    public partial class TorvirixPrintDialog
    {
        /// <summary>
        /// The system's print dialog, shown through WPF's PrintDialog: it has no apply button, so
        /// ShowDialog gives 1 (print) or 0 (cancel).
        /// </summary>
        private class NativePrintDialog
        {
            public string PrinterName { get; set; }

            public PrintTicket PrintTicket { get; set; }

            public uint MinPage { get; set; }

            public uint MaxPage { get; set; }

            public bool PageRangeEnabled { get; set; }

            public PageRange PageRange { get; set; }

            public PageRangeSelection PageRangeSelection { get; set; }

            /// <summary>
            /// WPF's dialog is modal to the application's active window, which is the owner here.
            /// </summary>
            public uint ShowDialog(Window owner)
            {
                PrintDialog dialog = new PrintDialog()
                {
                    // An unknown or empty name gives null, and the dialog opens on the default queue.
                    PrintQueue = GetSelectedPrintQueue(PrinterName),
                    PrintTicket = PrintTicket,
                    MinPage = MinPage,
                    MaxPage = MaxPage,
                    UserPageRangeEnabled = PageRangeEnabled,
                    PageRangeSelection = PageRangeSelection
                };
                // Before any range was chosen PageTo is 0, which WPF's dialog refuses.
                if (PageRange.PageTo > 0)
                {
                    dialog.PageRange = PageRange;
                }

                if (dialog.ShowDialog() != true)
                {
                    return 0;
                }

                PrinterName = dialog.PrintQueue.FullName;
                PrintTicket = dialog.PrintTicket;
                PageRange = dialog.PageRange;
                PageRangeSelection = dialog.PageRangeSelection;
                return 1;
            }
        }

        private static PrintQueue GetSelectedPrintQueue(string printerName)
        {
            return GetPrintQueue(printerName, new LocalPrintServer(),
                new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
        }
    }
}
