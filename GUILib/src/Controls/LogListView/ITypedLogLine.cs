namespace GUILib.Controls.LogListView
{
    /// <summary>
    /// An item of a filtered LogListView: it says which kind of line it is.
    /// </summary>
    public interface ITypedLogLine
    {
        LogLineType Type { get; }
    }
}
