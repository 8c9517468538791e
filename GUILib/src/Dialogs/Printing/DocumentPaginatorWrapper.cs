/*
 * Wraps another paginator to print each of its pages inside a margin, with a centred page caption.
 * The constructor shrinks the inner paginator's page size by the margin. GetPage then draws the
 * inner page at 95% scale, adds the caption near its bottom, and shifts the whole composite by the
 * margin onto a page of the full size. Captions are numbered as the start offset plus the
 * zero-based page index.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Common;

namespace GUILib.Dialogs.Printing;

public class DocumentPaginatorWrapper : DocumentPaginator
{
    private readonly Size __PageSize;
    private Size __Margin;
    private readonly DocumentPaginator __Paginator;
    private Typeface __Typeface;
    private int __StartPageNumbber;

    public DocumentPaginatorWrapper(DocumentPaginator paginator, Size pageSize, Size margin)
    {
        __PageSize = pageSize;
        __Margin = margin;
        __Paginator = paginator;
        // The margin is taken off both sides, e.g. an 800x1000 page with a 50x40 margin leaves
        // 700x920 for the inner content.
        __Paginator.PageSize = new Size(__PageSize.Width - margin.Width * 2, __PageSize.Height - margin.Height * 2);
    }

    public int StartPageNumber { set => __StartPageNumbber = value; }

    private Rect Move(Rect rect)
    {
        // Empty rectangles are returned as they are instead of being offset.
        if (rect.IsEmpty)
            return rect;
        return new Rect(rect.Left + __Margin.Width, rect.Top + __Margin.Height, rect.Width, rect.Height);
    }

    public override DocumentPage GetPage(int pageNumber)
    {
        DocumentPage page = __Paginator.GetPage(pageNumber);
        ContainerVisual newpage = new ContainerVisual();
        DrawingVisual title = new DrawingVisual();
        using (DrawingContext dc = title.RenderOpen())
        {
            if ((object)__Typeface == null)
                __Typeface = new Typeface("Segoe UI");
            FormattedText text = new FormattedText(Str.Get("Common_Page", __StartPageNumbber + pageNumber), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, __Typeface, 12, Brushes.Black);
            var posx = page.Size.Width / 2 - text.Width / 2;
            // Places the caption's top one line height plus 20 units above the inner page's bottom
            // edge.
            var posy = page.Size.Height - text.LineHeight - 20;
            dc.DrawText(text, new Point(posx, posy));
        }
        ContainerVisual smallerPage = new ContainerVisual();
        smallerPage.Children.Add(page.Visual);
        // Scales to 95% and offsets by 2.5% of the content box, e.g. a 700-wide content box
        // becomes 665 wide, shifted right by 17.5.
        smallerPage.Transform = new MatrixTransform(0.95, 0, 0, 0.95, 0.025 * page.ContentBox.Width, 0.025 * page.ContentBox.Height);
        newpage.Children.Add(smallerPage);
        newpage.Children.Add(title);
        newpage.Transform = new TranslateTransform(__Margin.Width, __Margin.Height);
        return new DocumentPage(newpage, __PageSize, Move(page.BleedBox), Move(page.ContentBox));
    }

    public override bool IsPageCountValid => __Paginator.IsPageCountValid;

    public override int PageCount => __Paginator.PageCount;

    /// <summary>
    /// Setting this resizes only the inner page, while GetPage still reports the full page size.
    /// </summary>
    public override Size PageSize { get => __Paginator.PageSize; set => __Paginator.PageSize = value; }

    public override IDocumentPaginatorSource Source => __Paginator.Source;
}
