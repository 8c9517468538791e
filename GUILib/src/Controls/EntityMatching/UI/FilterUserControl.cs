/*
 * Abstract base for one filter: FilterBox creates the subclasses, calls Prepare before IsMatch,
 * skips ignored ones, and stores settings as strings through ExportData/ImportData.
 */
using GUILib.Controls.EntityMatching.Enums;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GUILib.Controls.EntityMatching.UI;

public abstract class FilterUserControl : UserControl
{
    private readonly Window     __Owner;
    private readonly FilterType __Type;

    public abstract bool IsIgnored
    {
        get;
    }

    public Window Owner => __Owner;

    public FilterType Type => __Type;

    protected FilterUserControl(Window owner, FilterType type)
    {
        // A null owner throws ArgumentNullException.
        __Owner = owner ?? throw new ArgumentNullException(nameof(owner));
        __Type  = type;
    }

    public abstract void Prepare();

    public abstract bool IsMatch(IFilterableEntity entity);

    public abstract string ExportData();
    public abstract bool   ImportData(string data);
}
