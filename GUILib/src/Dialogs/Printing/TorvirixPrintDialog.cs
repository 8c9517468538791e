/*
 * Prints a WPF FlowDocument either to a physical print queue or to an XPS file, optionally keeping
 * only a user-chosen page range. The queue and ticket are filled lazily with the machine defaults,
 * and ShowDialog replaces them, along with the range and selection, with what the user picks.
 * PrintDocument picks the path: no queue, or a queue whose name contains "XPS", goes to
 * PrintToXps, and any other queue goes to Print. When only part of the document is wanted, the
 * whole document is first saved to a temporary XPS file, and GetDocumentPaginator copies the
 * wanted pages into a new FixedDocument. __LastPageNumber carries over between calls: each
 * pagination adds the document's page count, so ranges are matched against page numbers that run
 * on from earlier documents until an isPictures call resets it.
 */
using System;
using System.Drawing.Printing;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Security;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Markup;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using Common;
using GUILib.Dialogs.FileDialogs;

namespace GUILib.Dialogs.Printing
{
    public partial class TorvirixPrintDialog : IDisposable
    {
        /// <summary>
        /// Cached page size in WPF units of 1/96 inch, filled by UpdateArea and cleared to 0 after
        /// each Print.
        /// </summary>
        private double __PrintableHeight;
        private double __PrintableWidth;
        /// <summary>
        /// Record which dimension's getter last triggered UpdateArea; both are cleared after Print.
        /// </summary>
        private bool __HeightUpdated;
        private bool __WidthUpdated;

        /// <summary>
        /// Null until a caller sets it, ShowDialog picks a printer, or VerifyPrintSettings fills in
        /// the default; Dispose releases it.
        /// </summary>
        private PrintQueue __PrintQueue;
        private PrintTicket __PrintTicket;

        private PageRangeSelection __PageRangeSelection;
        private PageRange __PageRange;

        /// <summary>
        /// Path of the intermediate XPS file used when only part of the document is output; each
        /// PrintDocument call sets a new one.
        /// </summary>
        private string __TempFileName;

        /// <summary>
        /// Page number of the last page paginated so far. GetDocumentPaginatorWrapper advances it,
        /// and only a pictures print resets it to 0.
        /// </summary>
        private int __LastPageNumber;

        public PageRange PageRange
        {
            get
            {
                return __PageRange;
            }
            set
            {
                var val = value;

                // A zero or negative bound throws before anything is stored, so the previous range
                // stays in place.
                if (val.PageTo <= 0 || val.PageFrom <= 0)
                {
                    throw new ArgumentException("PageRange is not valid.", "value");
                }

                __PageRange = val;
                // A reversed range is normalised, for example (5, 2) is stored as (2, 5).
                if (__PageRange.PageFrom > __PageRange.PageTo)
                {
                    int pageTo = __PageRange.PageFrom;
                    __PageRange.PageFrom = __PageRange.PageTo;
                    __PageRange.PageTo = pageTo;
                }
            }
        }

        public PageRangeSelection PageRangeSelection
        {
            get
            {
                return __PageRangeSelection;
            }
            set
            {
                __PageRangeSelection = value;
            }
        }

        public double PrintableAreaHeight
        {
            get
            {
                // The test holds whenever __WidthUpdated is false, and the body then sets it false
                // again, so each read runs UpdateArea, which refreshes both dimensions.
                if (((!__WidthUpdated) && (!__HeightUpdated)) ||
                   ((!__WidthUpdated) && (__HeightUpdated)))
                {
                    __WidthUpdated = false;
                    __HeightUpdated = true;

                    UpdateArea();
                }

                return __PrintableHeight;
            }
        }

        public double PrintableAreaWidth
        {
            get
            {
                // Mirrors the height getter with the flags swapped: the test holds whenever
                // __HeightUpdated is false, and the body clears it.
                if (((!__WidthUpdated) && (!__HeightUpdated)) ||
                   ((__WidthUpdated) && (!__HeightUpdated)))
                {
                    __WidthUpdated = true;
                    __HeightUpdated = false;

                    UpdateArea();
                }

                return __PrintableWidth;
            }
        }

        public PrintQueue PrintQueue
        {
            get
            {
                // On the first read, missing settings are filled with defaults, so this can still
                // return null when no default queue can be obtained.
                VerifyPrintSettings();

                return __PrintQueue;
            }
            set
            {
                __PrintQueue = value;
            }
        }

        public PrintTicket PrintTicket
        {
            get
            {
                VerifyPrintSettings();

                return __PrintTicket;
            }
            set
            {
                __PrintTicket = value;
            }
        }

        /// <summary>
        /// The queue must be filled before the ticket, because DefaultPrintTicket reads
        /// __PrintQueue to choose its ticket.
        /// </summary>
        private void VerifyPrintSettings()
        {
            if (__PrintQueue == null)
            {
                __PrintQueue = DefaultPrintQueue();
            }

            if (__PrintTicket == null)
            {
                __PrintTicket = DefaultPrintTicket();
            }
        }

        private PrintQueue DefaultPrintQueue()
        {
            try
            {
                // Asserts the default-printing permission only for the LocalPrintServer lookup;
                // the finally block reverts it whether the lookup succeeds or throws.
                new PrintingPermission(PrintingPermissionLevel.DefaultPrinting).Assert();
                try
                {
                    LocalPrintServer printServer = new LocalPrintServer();
                    return printServer.DefaultPrintQueue;
                }
                catch (PrintSystemException)
                {
                    // With no reachable default printer, the result is null, which PrintDocument
                    // and VerifyFileName treat as a file target.
                    return null;
                }
                finally
                {
                    CodeAccessPermission.RevertAssert();
                }
            }
            catch (SecurityException)
            {
                return null;
            }
        }

        private PrintTicket DefaultPrintTicket()
        {
            PrintTicket printTicket = null;
            try
            {
                new PrintingPermission(PrintingPermissionLevel.DefaultPrinting).Assert();
                try
                {
                    if (__PrintQueue != null)
                    {
                        // The queue's user ticket is preferred over its default ticket.
                        printTicket = __PrintQueue.UserPrintTicket != null ? __PrintQueue.UserPrintTicket : __PrintQueue.DefaultPrintTicket;
                    }
                }
                catch (PrintSystemException)
                {
                    printTicket = null;
                }
                finally
                {
                    CodeAccessPermission.RevertAssert();
                }
            }
            catch (SecurityException)
            {
                printTicket = null;
            }

            // This result is never null: when no queue ticket can be read, an empty PrintTicket is
            // used.
            if (printTicket == null)
            {
                printTicket = new PrintTicket();
            }

            return printTicket;
        }

        /// <summary>
        /// Works out the page size from the queue's capabilities for the current ticket. If none
        /// are available, it starts from US Letter, applies the ticket's media size, and then swaps
        /// the two sides for landscape.
        /// </summary>
        private void UpdateArea()
        {
            VerifyPrintSettings();
            PrintCapabilities capabilities = null;
            if (__PrintQueue != null)
            {
                capabilities = __PrintQueue.GetPrintCapabilities(__PrintTicket);
            }

            if (capabilities != null)
            {
                // The oriented sizes already include the page orientation, so this path returns
                // before the landscape swap below.
                if (capabilities.OrientedPageMediaWidth != null &&
                    capabilities.OrientedPageMediaHeight != null)
                {
                    __PrintableWidth = (Double)capabilities.OrientedPageMediaWidth;
                    __PrintableHeight = (Double)capabilities.OrientedPageMediaHeight;
                    return;
                }
            }

            __PrintableWidth = 816; // 8.5in @ 96 dpix
            __PrintableHeight = 1056; // 11in @ 96dpi

            // A media size in the ticket overrides the Letter fallback only when both of its
            // dimensions are known.
            if (__PrintTicket.PageMediaSize != null)
            {
                if (__PrintTicket.PageMediaSize.Width != null &&
                    __PrintTicket.PageMediaSize.Height != null)
                {
                    __PrintableWidth = (Double)__PrintTicket.PageMediaSize.Width;
                    __PrintableHeight = (Double)__PrintTicket.PageMediaSize.Height;
                }
            }

            if (__PrintTicket.PageOrientation != null)
            {
                // For example, the 816 x 1056 fallback becomes 1056 x 816 for Landscape or
                // ReverseLandscape.
                if (__PrintTicket.PageOrientation == System.Printing.PageOrientation.Landscape ||
                    __PrintTicket.PageOrientation == System.Printing.PageOrientation.ReverseLandscape)
                {
                    //Page orientation is landscpae- swap the values
                    double temp = __PrintableWidth;
                    __PrintableWidth = __PrintableHeight;
                    __PrintableHeight = temp;
                }
            }
        }

        /// <summary>
        /// Attaches the dialog's chosen ticket to output produced by an XpsDocumentWriter or an
        /// XpsSerializationManager.
        /// </summary>
        private class TicketEventHandler
        {
            private readonly PrintTicket __PrintTicket;

            public TicketEventHandler(PrintTicket printTicket)
            {
                __PrintTicket = printTicket;
            }

            public void SetPrintTicket(object sender, WritingPrintTicketRequiredEventArgs args)
            {
                // Only the document-sequence ticket is replaced; ticket requests for single
                // documents and pages are left unchanged.
                if (args.CurrentPrintTicketLevel == PrintTicketLevel.FixedDocumentSequencePrintTicket)
                {
                    args.CurrentPrintTicket = __PrintTicket;
                }
            }

            public void SetXpsPrintTicket(object sender, XpsSerializationPrintTicketRequiredEventArgs args)
            {
                if (args.PrintTicketLevel == PrintTicketLevel.FixedDocumentSequencePrintTicket)
                {
                    args.PrintTicket = __PrintTicket;
                }
            }
        }

        private void Print(string description, FlowDocument flowDocument)
        {
            // The permission is asserted for the whole job and reverted in the finally block, even
            // when the method returns early.
            new PrintingPermission(PrintingPermissionLevel.DefaultPrinting).Assert();

            XpsDocument xpsDocument = null;
            try
            {
                // Pages are laid out at a fixed 800 x 1070, not at the PrintableArea values.
                Size pageSize = new Size(800, 1070);
                CustomizeDocument(flowDocument, pageSize);
                DocumentPaginator docWrapper;
                // For a user range, the whole document is saved to the temporary file so that
                // fixed pages exist to pick from.
                if (PageRangeSelection == PageRangeSelection.UserPages)
                {
                    SaveAsXps(flowDocument, __TempFileName, pageSize);
                    // The temp package stays open until the pages are written.
                    xpsDocument = new XpsDocument(__TempFileName, FileAccess.Read);
                    docWrapper = GetDocumentPaginator(xpsDocument);
                }
                else
                {
                    docWrapper = GetDocumentPaginatorWrapper(flowDocument, pageSize);
                }
                // Only the UserPages branch can produce null, when the range does not overlap this
                // document's page numbers; nothing is printed then.
                if (docWrapper == null)
                {
                    return;
                }

                // Print goes through the field, which PrintDocument has already ensured is
                // non-null.
                __PrintQueue.CurrentJobSettings.Description = description;

                XpsDocumentWriter xpsdw = PrintQueue.CreateXpsDocumentWriter(__PrintQueue);
                var printHandler = new TicketEventHandler(__PrintTicket);
                // The handler must be attached before Write so the chosen ticket is supplied at
                // sequence level.
                xpsdw.WritingPrintTicketRequired += printHandler.SetPrintTicket;
                xpsdw.Write(docWrapper);
            }
            finally
            {
                xpsDocument?.Close();
                CodeAccessPermission.RevertAssert();
            }

            // Clears the cached area so that the next PrintableArea read queries the queue again.
            __PrintableWidth = 0;
            __PrintableHeight = 0;
            __WidthUpdated = false;
            __HeightUpdated = false;
        }

        private void PrintToXps(Window owner, FlowDocument flowDocument, string fileName)
        {
            // With no file name given, the user is asked for one, and a null or empty answer ends
            // the method without writing anything.
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = VerifyFileName(owner);
                if (string.IsNullOrEmpty(fileName))
                {
                    return;
                }
            }

            // With all pages selected, the document is serialised straight into the target file,
            // and no temporary file is used.
            if (PageRangeSelection == PageRangeSelection.AllPages)
            {
                // print all pages saving to selected file
                SaveAsXps(flowDocument, fileName, new Size(800, 1070));
            }
            else
            {
                // print specified pages saving to specified file
                SaveAsXps(flowDocument, __TempFileName, new Size(800, 1070));

                using (XpsDocument xpsDocument = new XpsDocument(__TempFileName, FileAccess.Read))
                {
                    DocumentPaginator paginator = GetDocumentPaginator(xpsDocument);
                    if (paginator == null)
                    {
                        return;
                    }

                    using (XpsDocument xpsdDoc = new XpsDocument(fileName, FileAccess.Write))
                    {
                        using (XpsPackagingPolicy packagingPolicy = new XpsPackagingPolicy(xpsdDoc))
                        {
                            using (XpsSerializationManager rsm = new XpsSerializationManager(packagingPolicy, false))
                            {
                                // The target file's sequence gets the chosen ticket through the
                                // serialisation manager's event.
                                var printHandler = new TicketEventHandler(__PrintTicket);
                                rsm.XpsSerializationPrintTicketRequired += printHandler.SetXpsPrintTicket;

                                rsm.SaveAsXaml(paginator);
                            }
                        }

                        // Both packages are closed explicitly inside their using blocks, so the
                        // target is complete before the temporary source is released.
                        xpsdDoc.Close();
                    }

                    xpsDocument.Close();
                }
            }
        }

        private DocumentPaginator GetDocumentPaginator(XpsDocument xpsDocument)
        {
            // Pages are read from the package opened by the caller, which must stay open while
            // they are used.
            FixedDocumentSequence fds = xpsDocument.GetFixedDocumentSequence();
            DocumentPaginator paginator = fds.DocumentPaginator;

            // Pages are trimmed only for UserPages; any other selection returns the full sequence
            // paginator.
            if (PageRangeSelection == PageRangeSelection.UserPages)
            {
                paginator.ComputePageCount();
                // startPage is the number of this document's first page in the running count. For
                // example, if __LastPageNumber is 14 and the document has 4 pages, startPage is
                // 11.
                int startPage = __LastPageNumber - paginator.PageCount + 1;
                if (IsCrossingPageRange(startPage) == false)
                {
                    return null;
                }

                // Only the first FixedDocument of the sequence is read.
                FixedDocument doc = fds.References.First().GetDocument(false);
                FixedDocument newDoc = new FixedDocument();

                if (PageRange.PageFrom == PageRange.PageTo)
                {
                    PageContent source = new PageContent();
                    // With a single-page range, PageFrom is converted into a 0-based index into
                    // this document's pages through the startPage offset.
                    source.Source = doc.Pages[PageRange.PageFrom - startPage].Source;
                    ((IUriContext)source).BaseUri = ((IUriContext)doc.Pages[PageRange.PageFrom - startPage]).BaseUri;

                    source.GetPageRoot(false);

                    newDoc.Pages.Add(source);
                }
                else
                {
                    int startIndex = 0;
                    int lastIndex = paginator.PageCount;

                    // For example, with pages 11 to 14 and range 12–13, startIndex is 12 − 11 = 1
                    // and lastIndex is 4 − (14 − 13) = 3, which copies indices 1 and 2.
                    if (PageRange.PageFrom > startPage)
                    {
                        startIndex = PageRange.PageFrom - startPage;
                    }

                    if (PageRange.PageTo < __LastPageNumber)
                    {
                        lastIndex = lastIndex - (__LastPageNumber - PageRange.PageTo);
                    }

                    for (int i = startIndex; i < lastIndex; i++)
                    {
                        PageContent source = new PageContent();
                        source.Source = doc.Pages[i].Source;
                        ((IUriContext)source).BaseUri = ((IUriContext)doc.Pages[i]).BaseUri;
                        // Each copy points at the same page part and base URI in the temporary
                        // package, so the new page resolves to the stored content.
                        source.GetPageRoot(false);
                        newDoc.Pages.Add(source);
                    }
                }

                // The trimmed document's paginator replaces the sequence paginator, so only the
                // selected pages are written.
                paginator = newDoc.DocumentPaginator;
            }

            return paginator;
        }

        /// <summary>
        /// Checks whether start page number is less then wanted range end and last page number is grater then wanted range start
        /// </summary>
        /// <param name="startPage">Start page number stored</param>
        /// <returns>
        /// True if start page is in range
        /// False i fstart page is not in range
        /// </returns>
        private bool IsCrossingPageRange(int startPage)
        {
            // The comparisons are inclusive, so a range that touches this document only at its first
            // or last page counts as crossing.
            return startPage <= PageRange.PageTo && __LastPageNumber >= PageRange.PageFrom;
        }

        // Saves FlowDocument to file as XPS in specific size
        private void SaveAsXps(FlowDocument doc, string fileName, Size printableArea)
        {
            // The layout is applied again here because SaveAsXps is also called on its own from
            // PrintToXps.
            CustomizeDocument(doc, printableArea);

            // Prepare local file
            using (Package package = Package.Open(fileName, FileMode.Create))
            {
                // The package at fileName is created or overwritten, and the XPS parts are stored
                // with maximum compression.
                using (XpsDocument xpsDoc = new XpsDocument(package, CompressionOption.Maximum))
                {
                    using (XpsSerializationManager rsm = new XpsSerializationManager(
                        new XpsPackagingPolicy(xpsDoc), false))
                    {
                        // Getting the wrapper advances __LastPageNumber, so every save adds the
                        // document's pages to the running count.
                        DocumentPaginatorWrapper paginatorWrapper =
                                    GetDocumentPaginatorWrapper(doc, printableArea);
                        rsm.SaveAsXaml(paginatorWrapper);
                    }

                    xpsDoc.Close();
                    package.Close();
                }
            }
        }

        private void CustomizeDocument(FlowDocument doc, Size printableArea)
        {
            // A column width equal to the page width gives one column per page.
            doc.ColumnWidth = printableArea.Width;
            // With MaxHeight stacking, each line takes the height of its tallest inline content,
            // so a LineHeight of 1 does not squeeze lines.
            doc.LineHeight = 1;
            doc.LineStackingStrategy = LineStackingStrategy.MaxHeight;
        }

        public DocumentPaginatorWrapper GetDocumentPaginatorWrapper(FlowDocument doc, Size printableArea)
        {
            DocumentPaginator dPaginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            // The page count has to be computed before PageCount is read below.
            dPaginator.ComputePageCount();
            DocumentPaginatorWrapper paginatorWrapper = new DocumentPaginatorWrapper(
                dPaginator, printableArea, new Size(8, 8));

            // For example, with 10 pages already counted and a 4-page document, the wrapper starts
            // numbering at 11 and the counter becomes 14.
            paginatorWrapper.StartPageNumber = __LastPageNumber + 1;
            __LastPageNumber += dPaginator.PageCount;

            return paginatorWrapper;
        }

        public void PrintDocument(Window owner, FlowDocument flowDocument, string description, string fileName = null, bool isPictures = false)
        {
            Check.Requires(owner != null, "Owner window should be set");
            Check.Requires(flowDocument != null, "flowDocument == null, no flowDocument to print");
            Check.Requires(!String.IsNullOrEmpty(description), "Print job description should be specified");

            // Pictures restart the page count at 0 and always print in full, so any earlier range
            // has no effect.
            if (isPictures)
            {
                __LastPageNumber = 0;
                __PageRangeSelection = PageRangeSelection.AllPages; //для картинок всегда печататем все. __PageRangeSelection игнорируется
            }

            // This must run first so that a missing queue is replaced by the default before the
            // XPS test below.
            VerifyPrintSettings();
            __TempFileName = Path.GetTempFileName() + ".xps";
            // Any queue whose name contains "XPS" (case-sensitive), or no queue at all when the
            // machine has no default printer, is treated as a file target instead of a physical
            // printer.
            if (__PrintQueue == null || __PrintQueue.FullName.Contains("XPS"))
            {
                PrintToXps(owner, flowDocument, fileName);
            }
            else
            {
                Print(description, flowDocument);
            }
        }

        /// <summary>
        /// Shows the native dialog seeded with the current settings and returns true only for
        /// result 1. For both 1 and 2, the queue, a copy of the ticket, the range and the selection
        /// are taken from the dialog.
        /// </summary>
        public bool ShowDialog(Window window)
        {
            NativePrintDialog dialog = new NativePrintDialog()
            {
                PrinterName = __PrintQueue == null ? string.Empty : __PrintQueue.FullName,
                PrintTicket = __PrintTicket,
                MinPage = 1,
                MaxPage = 9999,
                PageRangeEnabled = true,
                PageRange = new PageRange(Math.Max(1, __PageRange.PageFrom), Math.Min(9999, __PageRange.PageTo)),
                PageRangeSelection = __PageRangeSelection
            };

            uint result = 0;
            // The dialog runs on the window's dispatcher thread, and the closure carries its
            // result back.
            window.Dispatcher.Invoke(() => result = dialog.ShowDialog(window));

            if (result == 1 || result == 2)
            {
                __PrintQueue = GetSelectedPrintQueue(dialog.PrinterName);
                // The ticket is cloned so that later changes to the dialog's ticket do not affect
                // this one.
                __PrintTicket = dialog.PrintTicket.Clone();
                // The range is written to the field directly, so the PageRange setter's checks and
                // swap do not run here.
                __PageRange = new PageRange(dialog.PageRange.PageFrom, dialog.PageRange.PageTo);
                __PageRangeSelection = dialog.PageRangeSelection;
            }

            return result == 1;
        }

        #region Print queue/ticket
        /// <summary>
        /// Finds a queue whose full name matches, ignoring case, among the server's queues of the
        /// given types. Returns null when there is no match.
        /// </summary>
        private static PrintQueue GetPrintQueue(
            String printQueueName,
            PrintServer server,
            EnumeratedPrintQueueTypes[] printQueueTypes)
        {
            PrintQueue printQueue;
            using (PrintQueueCollection queues = server.GetPrintQueues(printQueueTypes))
            {
                // The collection is disposed after the search, and only the matching queue is
                // kept.
                printQueue = queues.FirstOrDefault(q => printQueueName.Equals(q.FullName, StringComparison.OrdinalIgnoreCase));
            }

            if (printQueue != null)
            {
                printQueue.InPartialTrust = true;
            }

            return printQueue;
        }
        #endregion

        /// <summary>
        /// Asks for a target file only when output goes to XPS. It returns the chosen name, null on
        /// cancel, or an empty string for any other queue.
        /// </summary>
        public string VerifyFileName(Window owner)
        {
            VerifyPrintSettings();

            // Any queue that is not an XPS one returns "", which PrintToXps treats like a cancel;
            // with no queue at all the document can only go to a file.
            string fileName = "";
            if (__PrintQueue == null || __PrintQueue.FullName.Contains("XPS"))
            {
                // The save dialog is shown on the owner's dispatcher, and the lambda sets fileName
                // for the caller.
                owner.Dispatcher.Invoke(() =>
                 {
                     TorvirixSaveFileDialog dialog = new TorvirixSaveFileDialog();
                     dialog.Filter = Str.Get("FileFilters_Xps");
                     if(dialog.ShowDialog(owner))
                     {
                         fileName = dialog.FileName;
                     }
                     else
                     {
                         fileName = null; // click on cancel button
                     }                     
                 });
            }
            return fileName;
        }

        /// <summary>
        /// Releases the held queue, whether a caller set it, ShowDialog chose it, or
        /// VerifyPrintSettings created it as the default.
        /// </summary>
        public void Dispose()
        {
            if (__PrintQueue != null)
            {
                __PrintQueue.Dispose();
            }
        }
    }
}
