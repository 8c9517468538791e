namespace GUILib.Controls.TorvirixGraph
{
    /// <summary>
    /// Read-time band of a sector, as SectorStatusExtensions.ToStatus assigns it.
    /// </summary>
    public enum SectorStatus
    {
        Good,
        WithDelay,
        Unstable,
        Unreadable
    }
}
