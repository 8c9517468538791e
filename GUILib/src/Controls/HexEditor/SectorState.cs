namespace GUILib.Controls.HexEditor
{
    /// <summary>
    /// Load state of a sector shown by the hex editor. The default value means "not set yet".
    /// </summary>
    public enum SectorState
    {
        READY = 1,
        LOADING,
        BAD
    }
}
