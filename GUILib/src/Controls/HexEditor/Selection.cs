/*
 * Tracks a hex editor selection as start and end positions, each a line plus an element within it,
 * and remembers which end was moved last. As the pointer moves, Set extends or shrinks the
 * selection from the moved end. SetSelection orders any pair so the start comes before the end,
 * then fires OnSelectionChanged. A -1 in any position means nothing is selected.
 */
using System;

namespace GUILib.Controls.HexEditor;
internal class Selection
{
    public event Action OnSelectionChanged;

    private readonly long __MaxLinesCount;

    private long __StartLine = -1;
    private long __EndLine = -1;
    private sbyte __StartElement = -1;
    private sbyte __EndElement = -1;

    private long __LastLine = -1;
    private sbyte __LastElement = -1;

    public Selection(long maxLinesCount)
    {
        __MaxLinesCount = maxLinesCount;
    }

    public long StartLine { get { return __StartLine; } }
    public sbyte StartElement { get { return __StartElement; } }
    public long EndLine { get { return __EndLine; } }
    public sbyte EndElement { get { return __EndElement; } }

    public long LastLine { get { return __LastLine; } }
    public sbyte LastElement { get { return __LastElement; } }

    public void Set(long line, sbyte element)
    {
        // Repeated events on the same position do nothing and raise no change.
        if (LastLine == line && LastElement == element)
            return;

        // Moving above the start makes the new position the start and keeps the old end; passing
        // false records the start as the end moved last.
        if (line < StartLine)
            SetSelection(line, element, EndLine, EndElement, false);
        else if (line > EndLine)
            SetSelection(StartLine, StartElement, line, element);
        else if (line > StartLine && line < EndLine)
        {            
            if (LastLine == EndLine && LastElement == EndElement)
                SetSelection(StartLine, StartElement, line, element);
            else SetSelection(line, element, EndLine, EndElement, false);
        }
        else if (line == StartLine && line == EndLine)
        {
            // On a one-line selection, an element between start and end changes nothing.
            if (element < StartElement)
                SetSelection(line, element, EndLine, EndElement, false);
            else if (element > EndElement)
                SetSelection(StartLine, StartElement, line, element);
        }
        else if (line == EndLine)
            SetSelection(StartLine, StartElement, line, element);
        else if (line == StartLine)
            SetSelection(line, element, EndLine, EndElement, false);
    }

    public void SetSelection(long selectionLineStart, sbyte elementStart, long selectionLineEnd, sbyte elementEnd, bool setEndToLast = true)
    {
        // Requests spanning more than the allowed number of lines are dropped without any change
        // or event.
        if (Math.Abs(selectionLineStart - selectionLineEnd) > __MaxLinesCount)
            return;

        if (selectionLineStart < selectionLineEnd)
        {
            __StartLine = selectionLineStart;
            __EndLine = selectionLineEnd;
            __StartElement = elementStart;
            __EndElement = elementEnd;
        }
        else if (selectionLineStart > selectionLineEnd)
        {
            __StartLine = selectionLineEnd;
            __EndLine = selectionLineStart;
            // Swapping lines also swaps elements, so each element stays with its own line.
            __StartElement = elementEnd;
            __EndElement = elementStart;
        }
        else
        {
            __StartLine = selectionLineStart;
            __EndLine = selectionLineEnd;
            if (elementEnd > elementStart)
            {
                __StartElement = elementStart;
                __EndElement = elementEnd;
            }
            else
            {
                __StartElement = elementEnd;
                __EndElement = elementStart;
            }
        }

        // The last position follows the end the caller is moving; Set uses it to decide which end
        // to adjust next.
        if (setEndToLast)
        {
            __LastLine = __EndLine;
            __LastElement = __EndElement;
        }
        else
        {
            __LastLine = __StartLine;
            __LastElement = __StartElement;
        }
        OnSelectionChanged ?.Invoke();
    }

    public void Clear()
    {
        __StartLine = -1;
        __EndLine = -1;
        __StartElement = -1;
        __EndElement = -1;
        OnSelectionChanged?.Invoke();
    }

    public bool IsClear()
    {
        return __StartLine == -1
            || __EndLine == -1
            || __StartElement == -1
            || __EndElement == -1;
    }
}
