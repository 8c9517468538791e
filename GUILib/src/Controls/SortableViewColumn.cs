/*
 * GridViewColumn whose SortByField names the property SortableListView sorts by.
 */
using System.Windows.Controls;

namespace GUILib.Controls;

public class SortableViewColumn : GridViewColumn
{
    public string SortByField { get; set; }
}
