using System;
using GUILib.Controls.EntityMatching.Enums;

namespace GUILib.Controls.EntityMatching.UI
{
    /// <summary>
    /// Contract for a filter shown as a WPF UserControl, with its filter type, an ignore flag, a
    /// per-entity match test and string import/export.
    /// </summary>
    public interface IFilterUserControl
    {
        System.Windows.Controls.UserControl Control { get; }

        FilterType Type { get; }

        bool IsIgnored { get; }

        void Prepare();

        bool IsMatch(IFilterableEntity entity);

        string ExportData();

        bool ImportData(string data);
    }
}
