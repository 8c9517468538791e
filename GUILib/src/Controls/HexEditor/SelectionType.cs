namespace GUILib.Controls.HexEditor
{
    /// <summary>
    /// The three highlights of the hex editor: the user's selection, the selected template field
    /// and the field under the mouse.
    /// </summary>
    public enum SelectionType
    {
        Selection,
        Template,
        Hover
    }
}
