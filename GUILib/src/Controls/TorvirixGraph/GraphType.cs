namespace GUILib.Controls.TorvirixGraph
{
    /// <summary>
    /// How TorvirixGraph draws its records.
    /// </summary>
    public enum GraphType
    {
        Histogram
    }
}
