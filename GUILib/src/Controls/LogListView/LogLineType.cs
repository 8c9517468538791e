using System;

namespace GUILib.Controls.LogListView
{
    /// <summary>
    /// Kind of a log line; LogListView keeps a combination of these as its filter.
    /// </summary>
    [Flags]
    public enum LogLineType
    {
        Error = 1,
        Warning = 2,
        Message = 4
    }
}
