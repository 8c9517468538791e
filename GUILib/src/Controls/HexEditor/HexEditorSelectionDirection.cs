namespace GUILib.Controls.HexEditor
{
  /// <summary>
  /// Defines a list of possible selection directions for the ATA HexEditor.
  /// </summary>

  public enum HexEditorSelectionDirection
  {
    /// <summary>
    /// Signifies there is no current selection in the ATA HexEditor.
    /// </summary>
    None = 0,

    /// <summary>
    /// Signifies the user is building a selection by moving right.
    /// </summary>
    Right = 1,

    /// <summary>
    /// Signifies the user is building a selection by moving left.
    /// </summary>
    Left = 2,

    /// <summary>
    /// Signifies the user is building a selection by moving up.
    /// </summary>
    Up = 3,

    /// <summary>
    /// Signifies the user is building a selection by moving down.
    /// </summary>
    Down = 4,
    
    /// <summary>
    /// /Signifies the user is building a selection by moving a page up.
    /// </summary>
    PageUp = 5,

    /// <summary>
    /// Signifies the user is building a selection by moving a page down.
    /// </summary>
    PageDown = 6,

    /// <summary>
    /// Signifies the user is building a selection by moving right because of a HOME button.
    /// </summary>
    Home = 7,

    /// <summary>
    /// Signifies the user is building a selection by moving right because of an END button.
    /// </summary>
    End = 8,

    /// <summary>
    /// Signifies a ctrl-HOME should be treated as a selection.
    /// </summary>
    CtrlHome = 9,

    /// <summary>
    /// Signifies a ctrl-END should be treated as a selection.
    /// </summary>
    CtrlEnd = 10
  }
}
