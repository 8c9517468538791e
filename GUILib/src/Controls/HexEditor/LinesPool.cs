/*
 * Reuses hex editor visual lines instead of creating new ones for every row shown. Data lines and
 * caption lines sit in two separate queues, each guarded by its own lock, so the two kinds are
 * allocated and freed independently. Allocation takes a queued line or creates one with its
 * brushes bound to the container. It then fills the line using the container's current sector size
 * and bytes per line. Free puts the line back and marks it free.
 */
using System.Collections.Generic;
using System.Windows.Data;
using GUILib.SectorTemplates;

namespace GUILib.Controls.HexEditor;
internal class LinesPool
{
    private readonly Queue<DataLine> __Datas = [];
    private readonly Queue<CaptionLine> __Captions = [];

    private readonly HexEditorContainer __Container;
    private readonly object __CaptionLock = new();
    private readonly object __DataLock = new();

    public LinesPool(HexEditorContainer container)
    {
        __Container = container;
    }


    public DataLine AllocateDataLine(long offset, byte offsetSectionSize, byte[] data, byte realBytesPerLine, SectorState state)
    {
        lock (__DataLock)
        {
            // An empty queue gets a freshly created line, so allocation never waits for a free one
            // and the pool grows to the largest number of lines in use at once.
            if (__Datas.Count == 0)
                __Datas.Enqueue(CreateDataVisualLine());

            DataLine line = __Datas.Dequeue();
            // The line is refilled on every allocation, and layout values are read from the
            // container at this moment.
            line.FillDataLine(offset, offsetSectionSize, __Container.SectorSize, data, __Container.BytesPerLine, realBytesPerLine, state);
            line.IsFree = false;
            return line;
        }
    }

    public CaptionLine AllocateCaptionLine(long offset, byte offsetSectionSize, string signatureInfo, ITemplateNode match, SectorState state)
    {
        lock (__CaptionLock)
        {
            if (__Captions.Count == 0)
                __Captions.Enqueue(CreateCaptionVisualLine());

            CaptionLine line = __Captions.Dequeue();
            // The container's templates are set up for this offset and match before the caption
            // line is filled.
            __Container.InitializeTemplates(offset, match);

            line.FillCaptionLine(offset, offsetSectionSize, __Container.BytesPerLine, __Container.SectorSize, match, signatureInfo, state);
            line.IsFree = false;
            return line;
        }
    }


    /// <summary>
    /// Lines of any other HexEditorLine type are ignored and not pooled.
    /// </summary>
    public void Free(HexEditorLine line)
    {
        if (line is DataLine dataLine)
        {
            lock (__DataLock)
            {
                __Datas.Enqueue(dataLine);
                // Data lines are cleared on return, while caption lines are only queued again and
                // are overwritten on their next allocation.
                dataLine.Free();
                line.IsFree = true;
            }
        }
        else if (line is CaptionLine captionLine)
        {
            lock (__CaptionLock)
            {
                __Captions.Enqueue(captionLine);
                line.IsFree = true;
            }
        }
    }

    private DataLine CreateDataVisualLine()
    {
        DataLine res = new();

        // One-way bindings to the container's brush properties let a pooled line pick up later
        // colour changes without being recreated.
        Binding bindingBackground = new("Background") {Source = __Container, Mode = BindingMode.OneWay};
        res.SetBinding(System.Windows.Controls.Control.BackgroundProperty, bindingBackground);

        Binding bindingForeground = new("Foreground") {Source = __Container, Mode = BindingMode.OneWay};
        res.SetBinding(System.Windows.Controls.Control.ForegroundProperty, bindingForeground);

        Binding bindingModifiedBrush = new("ModifiedBrush") {Source = __Container, Mode = BindingMode.OneWay};
        res.SetBinding(HexEditorLine.ModifiedBrushProperty, bindingModifiedBrush);

        Binding bindingHexSelectionBrush = new("HexSelectionBrush") {Source = __Container, Mode = BindingMode.OneWay};
        res.SetBinding(HexEditorLine.HexSelectionBrushProperty, bindingHexSelectionBrush);

        Binding bindingDataSelectionBrush = new("DataSelectionBrush") {Source = __Container, Mode = BindingMode.OneWay};
        res.SetBinding(HexEditorLine.DataSelectionBrushProperty, bindingDataSelectionBrush);

        return res;
    }

    private CaptionLine CreateCaptionVisualLine()
    {
        CaptionLine res = new();

        // Caption lines take the sector caption colours instead of the data colours.
        Binding bindingBackground = new("SectorCaptionBackground") {Source = __Container, Mode = BindingMode.OneWay};
        res.SetBinding(System.Windows.Controls.Control.BackgroundProperty, bindingBackground);

        Binding bindingForeground = new("SectorCaptionForeground") {Source = __Container, Mode = BindingMode.OneWay};
        res.SetBinding(System.Windows.Controls.Control.ForegroundProperty, bindingForeground);
        return res;
    }
}
