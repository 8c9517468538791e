/*
 * Hosts a user-editable set of filter controls grouped by filter type and decides whether an
 * entity passes them. Initialize must run first: it checks the extra parameters, then builds one
 * header and one sub-grid per allowed type, plus one context-menu entry each. Users add filters
 * through that menu and remove them with each filter's close image. IsMatch needs Prepare and ORs
 * the active filters within a type, then ANDs the results across types. Filter settings round-trip
 * as a JSON list of (type, string) pairs, which the file buttons wrap in a versioned preset file.
 */
using Common;
using Common.Hashing;
using Common.Hashing.HashStorage;
using Common.VersionPreset;
using GUILib.Controls.EntityMatching.Enums;
using GUILib.Dialogs;
using GUILib.Dialogs.FileDialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using UserControl = System.Windows.Controls.UserControl;

namespace GUILib.Controls.EntityMatching.UI;

/// <summary>
///     Interaction logic for FilterBox.xaml
/// </summary>
public partial class FilterBox : UserControl, INotifyPropertyChanged
{
    private const string MODEL_PROPERTY_NAME = "Filters";

    #region Fields

    /// <summary>
    /// Every filter currently added, of all types, in the order added; ActiveTypes, EnableFilter,
    /// IsMatch and ExportData all read this list.
    /// </summary>
    private readonly List<FilterUserControl>            __Filters;
    /// <summary>
    /// Extra objects searched by runtime type when building filters that need them: an
    /// IHashStorage, a HashType and the Func for ExistingFiles.
    /// </summary>
    private          List<object>                       __ObjsParams;
    private          IEnumerable<FilterType>            __AllowedTypes;
    /// <summary>
    /// Per allowed type, the sub-grid that holds one row per filter of that type.
    /// </summary>
    private          Dictionary<FilterType, Grid>       __Grids;
    private          Dictionary<FilterType, StackPanel> __FilterHeaders;

    /// <summary>
    /// These three per-type lists are filled together in AddFilter and MakeRemoveImage, and emptied
    /// together in RemoveFilter_Click.
    /// </summary>
    private          Dictionary<FilterType, List<UserControl>> __FilterControls;
    private          Dictionary<FilterType, List<Image>>       __CloseControls;
    private          Dictionary<FilterType, List<StackPanel>>  __Panels;

    private Window __Owner;

    private string __InitialDirectoryForExport;
    private string __InitialDirectoryForImport;

    /// <summary>
    /// Set by Prepare and reset only by Initialize; IsMatch throws while it is false.
    /// </summary>
    private bool __Prepared;

    private bool __CanExport;

    #endregion

    #region Properties

    public bool EnableHashList => EnableFilter(FilterType.BlackWhiteHashSet);

    public string InitialDirectoryForImport => __InitialDirectoryForImport;
    public string InitialDirectoryForExport => __InitialDirectoryForExport;

    /// <summary>
    /// True when at least one non-ignored filter of any of these three types exists.
    /// </summary>
    public bool EnableHash => EnableFilter(FilterType.BlackWhiteHashSet) ||
                              EnableFilter(FilterType.Hash) ||
                              EnableFilter(FilterType.ExistingFiles);

    /// <summary>
    /// Raises PropertyChanged on every set so bindings on this control refresh; nothing in this
    /// class reads it.
    /// </summary>
    public bool CanExport
    {
        get => __CanExport;
        set
        {
            __CanExport = value;
            OnPropertyChanged(nameof(CanExport));
        }
    }

    /// <summary>
    /// Unlike EnableFilter, this includes ignored filters.
    /// </summary>
    public IEnumerable<FilterType> ActiveTypes => __Filters.Select(filter => filter.Type).Distinct();

    #endregion

    private bool __Initialized;

    /// <summary>
    /// DataContext is the control itself so XAML bindings resolve against its properties;
    /// Initialize must still be called before use.
    /// </summary>
    public FilterBox()
    {
        InitializeComponent();
        DataContext   = this;
        __Prepared    = false;
        __Initialized = false;
        __Filters     = new List<FilterUserControl>();
    }

    /// <summary>
    /// For an allowed BlackWhiteHashSet, objsParams must contain an IHashStorage and a HashType;
    /// for an allowed ExistingFiles, the Func and a HashType. Otherwise it throws
    /// ArgumentNullException before any UI is built.
    /// </summary>
    public void Initialize(Window owner,
                           List<object> objsParams,
                           string initialImportDirectory,
                           string initialExportDirectory,
                           params FilterType[] allowedTypes)
    {
        if(owner == null)
        {
            throw new ArgumentNullException(nameof(owner));
        }

        __ObjsParams = objsParams ?? throw new ArgumentNullException(nameof(objsParams));

        __AllowedTypes = allowedTypes ?? throw new ArgumentNullException(nameof(allowedTypes));

        __InitialDirectoryForExport = initialExportDirectory;
        __InitialDirectoryForImport = initialImportDirectory;

        if(allowedTypes.Contains(FilterType.BlackWhiteHashSet))
        {
            if(__ObjsParams.FirstOrDefault(e => e is IHashStorage) is null)
            {
                throw new ArgumentNullException(nameof(objsParams));
            }
        }

        CheckParametr<IHashStorage>(FilterType.BlackWhiteHashSet);
        CheckParametr<HashType>(FilterType.BlackWhiteHashSet);

        CheckParametr<Func<List<string>, HashType, List<Tuple<string, string>>>>(FilterType.ExistingFiles);
        CheckParametr<HashType>(FilterType.ExistingFiles);

        __Owner    = owner;
        __Prepared = false;

        __Grids         = new Dictionary<FilterType, Grid>();
        __FilterHeaders = new Dictionary<FilterType, StackPanel>();

        __FilterControls = new Dictionary<FilterType, List<UserControl>>();
        __CloseControls  = new Dictionary<FilterType, List<Image>>();
        __Panels         = new Dictionary<FilterType, List<StackPanel>>();

        // Types are laid out by display string, not by enum order, and each string is mapped back
        // with GetFilterTypeByString, so that mapping must round-trip.
        var strings = __AllowedTypes.Select(type => type.GetString()).ToList();
        strings.Sort();

        // Row counter for GridFilters, two rows per type: for two types A and B, A's header goes
        // to row 0 and its grid to row 1, B's header to row 2 and its grid to row 3.
        var i = 0;
        foreach(var s in strings)
        {
            var type = s.GetFilterTypeByString();

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(0, GridUnitType.Auto)
            });

            var panelHeader = new StackPanel
            {
                Style = FindResource("StackPanelHeader") as Style
            };
            var headerText = new TextBlock
            {
                Style = FindResource("GroupHeader") as Style,
                Text  = s
            };
            panelHeader.Children.Add(headerText);

            // Hidden and AlternativeDataStream headers get an extra TextBlock whose look and
            // content come only from its style.
            if(type == FilterType.Hidden)
            {
                panelHeader.Children.Add(new TextBlock
                {
                    Style = FindResource("TextBlockHidden") as Style
                });
            }

            if(type == FilterType.AlternativeDataStream)
            {
                panelHeader.Children.Add(new TextBlock
                {
                    Style = FindResource("TextBlockAlternativeDataStream") as Style
                });
            }

            GridFilters.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(0, GridUnitType.Auto)
            });
            GridFilters.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(0, GridUnitType.Auto)
            });
            GridFilters.Children.Add(panelHeader);
            Grid.SetRow(panelHeader, i++);
            GridFilters.Children.Add(grid);
            Grid.SetRow(grid, i++);

            __Grids[type]         = grid;
            __FilterHeaders[type] = panelHeader;

            __FilterControls[type] = new List<UserControl>();
            __CloseControls[type]  = new List<Image>();

            __Panels[type] = new List<StackPanel>();

            // The menu header is the display string; MenuItem_Click turns it back into a type.
            var menuItem = new MenuItem {Header = s};
            menuItem.Click += MenuItem_Click;

            ContextMenuAddFilter.Items.Add(menuItem);
        }

        // No filters exist yet, so this collapses every header.
        UpdateControls();

        __Initialized = true;
    }

    /// <summary>
    /// Collapses the filter and close controls rather than removing them from the grids, then
    /// empties the lists. It relies on Initialize having filled __AllowedTypes and the
    /// dictionaries.
    /// </summary>
    public void Clear()
    {
        foreach(var type in __AllowedTypes)
        {
            foreach(var filterControl in __FilterControls[type])
            {
                filterControl.Visibility = Visibility.Collapsed;
            }

            foreach(var closeControl in __CloseControls[type])
            {
                closeControl.Visibility = Visibility.Collapsed;
            }

            __FilterControls[type].Clear();
            __CloseControls[type].Clear();
        }

        __Filters.Clear();

        UpdateControls();
    }

    /// <summary>
    /// Filters added after this call are not prepared until Prepare is called again.
    /// </summary>
    public void Prepare()
    {
        __Prepared = true;

        foreach(var userControl in __Filters)
        {
            userControl.Prepare();
        }
    }

    #region IO

    /// <summary>
    ///     Возвращает описание формата данных, сохраняемых и загружаемых с помощью методов ExportData и ImportData.
    /// </summary>
    /// <returns></returns>
    private PropertyVersionSets GetHistory()
    {
        // One version set recording the property "Filters" at 4.3; Export_Click and Import_Click
        // both pass it along with file version 1.0.
        var history = new PropertyVersionSets();
        var versionSet = new PropertyVersionSet();

        versionSet.Add(MODEL_PROPERTY_NAME, new Version(4, 3));

        history.AddSet(versionSet);

        return history;
    }

    /// <summary>
    ///     Получение сериализованной данных для сохранения в корзине приложения.
    /// </summary>
    /// <returns></returns>
    public string ExportData()
    {
        // Prepares every filter before asking it for data. The result holds one pair per filter in
        // __Filters order, so a type with three filters appears three times.
        Prepare();

        var exporter = new FilterBoxDataModel();
        foreach(var userControl in __Filters)
        {
            exporter.Add(userControl.Type, userControl.ExportData());
        }

        return JsonHelper.SerializeToString(exporter, false);
    }

    /// <summary>
    ///     Получение настроек из корзины приложения.
    /// </summary>
    /// <param name="data">Сериализованные данные</param>
    /// <returns></returns>
    public bool ImportData(string data)
    {
        // Adds to the filters already present; Import_Click clears first. Returns false on empty
        // input or a failed parse. Returns true otherwise, even when some filters reject their
        // data; those are dropped silently.
        if(!__Initialized)
        {
            throw new Exception("Not initialized");
        }

        if(string.IsNullOrEmpty(data))
        {
            return false;
        }

        FilterBoxDataModel model;

        try
        {
            model = JsonHelper.DeserializeFromString<FilterBoxDataModel>(data);
        }
        catch
        {
            return false;
        }

        foreach(var pair in model.Filters)
        {
            // importing is true here, which makes ExistingFiles get false as its second
            // constructor argument. A type outside the allowed list fails in AddFilter's __Grids
            // lookup.
            var control = GetControlByFilter(pair.Key, true);
            if(control.ImportData(pair.Value))
            {
                AddFilter(control);
            }
        }

        return true;
    }

    #endregion

    /// <summary>
    /// Throws unless both Prepare and Initialize have run. Example: with two Size filters and one
    /// Hash filter active, the entity must match at least one Size filter and the Hash filter. With
    /// no active filters, it returns true.
    /// </summary>
    public bool IsMatch(IFilterableEntity entity)
    {
        if(!__Prepared)
        {
            throw new Exception("Not prepared");
        }

        if(!__Initialized)
        {
            throw new Exception("Not Initialized");
        }

        if(entity == null)
        {
            throw new ArgumentNullException(nameof(entity));
        }

        foreach(var type in __AllowedTypes)
        {
            // Ignored filters count as absent, so a type whose filters are all ignored does not
            // restrict anything.
            var filtersWithType = __Filters.Where(e => e.Type == type && !e.IsIgnored).ToArray();

            if(filtersWithType.Length == 0)
            {
                continue;
            }

            if(!filtersWithType.Any(filter => filter.IsMatch(entity)))
            {
                return false;
            }
        }

        return true;
    }

    private bool EnableFilter(FilterType type) => __Filters.Any(e => !e.IsIgnored && e.Type == type);

    /// <summary>
    /// Wraps the filter in a horizontal panel with its close image. filter.Tag points to the panel
    /// and the image's Tag points to the filter, so RemoveFilter_Click can walk from image to
    /// filter to panel. The panel's row index is assigned later by UpdateControls.
    /// </summary>
    private void AddFilter(FilterUserControl filter)
    {
        var type = filter.Type;

        filter.Margin = new Thickness(8, 6, 4, 6);

        var grid = __Grids[type];

        var panelWithDelete = new StackPanel {Orientation = Orientation.Horizontal};
        grid.RowDefinitions.Add(new RowDefinition());
        grid.Children.Add(panelWithDelete);

        filter.Tag = panelWithDelete;
        panelWithDelete.Children.Add(filter);

        __FilterControls[type].Add(filter);

        __Filters.Add(filter);
        __Panels[type].Add(panelWithDelete);
        MakeRemoveImage(panelWithDelete, filter, type);

        UpdateControls();
    }

    /// <summary>
    /// Used for menu-added filters, so importing is false.
    /// </summary>
    private void AddFilter(FilterType type) => AddFilter(GetControlByFilter(type, false));

    private void MakeRemoveImage(StackPanel panel, FilterUserControl filterUserControl, FilterType type)
    {
        var removeImg = new Image
        {
            Style               = FindResource("FilterCloseImage") as Style,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Tag               = filterUserControl
        };
        // Top-aligns the close image with a top margin for ExistingFiles filters, instead of
        // centring it.
        if(type == FilterType.ExistingFiles)
        {
            removeImg.VerticalAlignment = VerticalAlignment.Top;
            removeImg.Margin            = new Thickness(0, 10, 0, 0);
        }

        removeImg.MouseUp += RemoveFilter_Click;
        panel.Children.Add(removeImg);

        __CloseControls[type].Add(removeImg);
    }

    /// <summary>
    /// A header shows when its type has any filter, ignored or not. Panels are renumbered 0..n-1 in
    /// list order, so a removal closes the gap left in the sub-grid.
    /// </summary>
    private void UpdateControls()
    {
        foreach(var type in __AllowedTypes)
        {
            //Нужно спрятать заголовок фильтра, если фильтров такого типа нет
            __FilterHeaders[type].Visibility = __Filters.Any(f => f.Type== type) ? Visibility.Visible : Visibility.Collapsed;

            //Нужно выставить правильные Column и Row для всех фильтров
            var controls = __Panels[type];
            for(var i = 0; i < controls.Count; i++)
            {
                Grid.SetRow(controls[i], i);
                Grid.SetColumn(controls[i], 0);
            }
        }
    }

    /// <summary>
    /// Undoes AddFilter. Every row added there is an identical default RowDefinition, so removing
    /// the first one keeps the row count equal to the number of panels left.
    /// </summary>
    private void RemoveFilter_Click(object sender, RoutedEventArgs e)
    {
        if(sender is not Image img)
        {
            throw new ArgumentNullException(nameof(sender));
        }

        if(img.Tag is not FilterUserControl filterUserControl)
        {
            throw new ArgumentNullException(nameof(sender));
        }

        if(filterUserControl.Tag is not StackPanel panel)
        {
            throw new ArgumentNullException(nameof(sender));
        }

        var type = filterUserControl.Type;

        __Filters.Remove(filterUserControl);

        var grid = __Grids[type];
        grid.RowDefinitions.RemoveAt(0);

        grid.Children.Remove(panel);

        filterUserControl.Visibility = Visibility.Collapsed;
        img.Visibility               = Visibility.Collapsed;

        panel.Visibility = Visibility.Collapsed;

        __FilterControls[type].Remove(filterUserControl);
        __CloseControls[type].Remove(img);

        __Panels[type].Remove(panel);

        UpdateControls();
    }

    /// <summary>
    /// Checks only when filterType is allowed; it then needs at least one object of type T in
    /// __ObjsParams. A boxed enum such as HashType passes the "is T" test.
    /// </summary>
    private void CheckParametr<T>(FilterType filterType)
    {
        if(__AllowedTypes.Contains(filterType))
        {
            if(__ObjsParams.FirstOrDefault(e => e is T) is not null)
            {
                return;
            }

            throw new ArgumentNullException(nameof(filterType));
        }
    }

    /// <summary>
    /// Builds a fresh control for the type; the three date types share DateFilterControl, which
    /// gets the type. The HashType casts unbox whatever Initialize confirmed is present. Unlisted
    /// types throw NotSupportedException.
    /// </summary>
    private FilterUserControl GetControlByFilter(FilterType type, bool importing)
    {
        return type switch
               {
                   FilterType.Size => new SizeFilterControl(__Owner),
                   FilterType.FirstBytes => new FirstBytesFilterControl(__Owner),
                   FilterType.CreateDate or FilterType.ModifyDate or FilterType.AccessDate => new DateFilterControl(__Owner,
                                                                                                                    type),
                   FilterType.Hash => new HashFilterControl(__Owner),
                   FilterType.BlackWhiteHashSet => new BlackWhiteHashSet(__Owner,
                                                                         __ObjsParams.FirstOrDefault(e => e is
                                                                                                              IHashStorage) as
                                                                             IHashStorage,
                                                                         (HashType) __ObjsParams
                                                                            .FirstOrDefault(e => e is HashType)),
                   FilterType.Hidden => new HiddenFilterControl(__Owner),
                   FilterType.AlternativeDataStream => new AlternativeDataStreamControl(__Owner),
                   FilterType.ExistingFiles => new ExistingFilesFilter(__Owner, !importing,
                                                                       __ObjsParams
                                                                          .FirstOrDefault(e =>
                                                                                              e is Func<List<string>,
                                                                                                      HashType, List<
                                                                                                          Tuple<string,
                                                                                                              string>>>) as
                                                                           Func<List<string>, HashType, List<Tuple<string
                                                                                   ,
                                                                               string>>>,
                                                                       (HashType) __ObjsParams
                                                                          .FirstOrDefault(e => e is HashType)),
                   _ => throw new NotSupportedException($"type {type} is not implemented.")
               };
    }

    /// <summary>
    /// Opens the menu that Initialize filled with one item per allowed type.
    /// </summary>
    private void AddNewFilterClick(object sender, RoutedEventArgs e) => ContextMenuAddFilter.IsOpen = true;

    private void MenuItem_Click(object sender, RoutedEventArgs e)
    {
        if(sender is not MenuItem mi)
        {
            return;
        }

        var type = ((string)mi.Header).GetFilterTypeByString();

        AddFilter(type);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the caller's name when no name is passed.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    #region Save/Load (обработчики кнопок загрузки и выгрузки фильтра). Используют методы для загрузки/выгрузки

    /// <summary>
    /// Cancelling the dialog changes nothing. Otherwise it stores the chosen folder for the next
    /// export and saves a version 1.0 preset whose "Filters" entry holds the ExportData string.
    /// </summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new TorvirixSaveFileDialog
        {
            DefaultExt       = ".json",
            InitialDirectory = InitialDirectoryForExport,
            Filter           = Str.Get("FilesFilter_Common", "Json", ".json")
        };

        if(!dialog.ShowDialog(__Owner))
        {
            return;
        }

        Prepare();

        var fileName = dialog.FileName;
        __InitialDirectoryForExport = Path.GetDirectoryName(fileName);

        var dataManager = new VersionPresetManager(new Version(1, 0), typeof(FilterBoxDataModel));

        dataManager.SetAllVersions(this.GetHistory());

        dataManager.Add(ExportData(), MODEL_PROPERTY_NAME);

        dataManager.Save(fileName);
    }

    /// <summary>
    /// Existing filters are cleared once a file is chosen, so a file that fails to load, or lacks
    /// the "Filters" entry, leaves the box empty. ImportData's result is not checked.
    /// </summary>
    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new TorvirixOpenFileDialog
        {
            Filter           = Str.Get("FilesFilter_Common", "Json", ".json"),
            DefaultExt       = ".json",
            InitialDirectory = InitialDirectoryForImport
        };

        if(!dialog.ShowDialog(__Owner))
        {
            return;
        }

        Clear();

        var fileName = dialog.FileName;
        __InitialDirectoryForImport = Path.GetDirectoryName(fileName);

        var loadedObj = VersionPresetManager.Load(fileName, new Version(1, 0), this.GetHistory());

        if(loadedObj is null)
        {
            return;
        }

        var loadedData = loadedObj.Get<string>(MODEL_PROPERTY_NAME, new Version(1, 0));

        if(!loadedData.Result)
        {
            return;
        }

        ImportData(loadedData.Content);
    }

    #endregion
}

/// <summary>
/// Filters is a list of pairs rather than a dictionary, so several filters of one type can be kept,
/// and in order.
/// </summary>
[DataContract]
internal class FilterBoxDataModel
{
    [DataMember]
    public List<KeyValuePair<FilterType, string>> Filters
    {
        get;
        set;
    }

    public FilterBoxDataModel()
    {
        Filters = new List<KeyValuePair<FilterType, string>>();
    }

    public void Add(FilterType type, string data)
    {
        Filters.Add(new KeyValuePair<FilterType, string>(type, data));
    }
}
