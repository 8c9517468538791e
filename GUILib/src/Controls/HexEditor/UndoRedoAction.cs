/*
 * Records one edit as a start offset with equal-length arrays of the bytes before and after, so it
 * can be undone or redone. The arrays are kept as given, and Count is their shared length.
 */
using System;

namespace GUILib.Controls.HexEditor;
public class UndoRedoAction
{
    public UndoRedoAction(ulong startOffset, byte[] prevValues, byte[] newValues) 
    {
        // Unequal lengths are rejected here; a null array throws when its Length is read.
        if (prevValues.Length != newValues.Length)
            throw new ArgumentException("Undo/Redo Action: previous values array length != new values array length");

        __StartOffset = startOffset;
        __PreviousValues = prevValues;
        __NewValues = newValues;
    }

    public ulong StartOffset { get { return __StartOffset; } }
    public byte[] PreviousValues { get { return __PreviousValues; } }
    public byte[] NewValues { get { return __NewValues; } }
    public uint Count { get { return (uint)__NewValues.Length; } }

    private ulong __StartOffset;
    private byte[] __PreviousValues;
    private byte[] __NewValues;
}
