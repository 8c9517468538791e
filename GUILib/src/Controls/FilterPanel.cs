/*
 * Builds a dropdown filter menu and a row of removable filter chips. AddFilter stores a value for
 * each header and adds a menu item for it. Clicking an item passes that value with true to
 * OnFilterChangeAction; when MustAddNewItem is set, it also places a chip (the header text plus a
 * close image) in the menu panel and checks and disables the item. Clicking a chip's image, or
 * calling Uncheck, passes the value with false, removes the chip and re-enables the item. The
 * header is the key that ties the values, images and menu items together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GUILib.Controls
{
    public partial class FilterPanel : UserControl
    {
        public FilterPanel()
        {
            __Values = new Dictionary<string, string>();
            __MustAddNewItem = true;
            __Controls = new Dictionary<Control, string>();
            __Images = new Dictionary<string, Image>();
            InitializeComponent();
            // Chips go into the built-in MenuPanel unless SetPanel later redirects them.
            __MenuPanel = MenuPanel;
        }

        /// <summary>
        /// Chips already added stay in the previous panel and only later chips go to the given one,
        /// so call this before any filter is chosen.
        /// </summary>
        public void SetPanel(StackPanel panel)
        {
            __MenuPanel = panel;
            MenuPanel.Visibility = Visibility.Collapsed;
        }

        public bool MustAddNewItem
        {
            set
            {
                __MustAddNewItem = value;
            }
        }

        public void AddFilter(string header, string value, bool isEnabled = true, string id = null)
        {
            // A repeated header overwrites the stored value but still adds another menu item.
            __Values[header] = value;
            var menuItem = new MenuItem() { Header = header, IsEnabled = isEnabled, Style = FindResource("AppMenuSubItem") as Style };
            if (string.IsNullOrEmpty(id))
                id = header;
            // SetVisibility looks up this id, not the header.
            __Controls[menuItem] = id;
            menuItem.Click += FilterMenu_Click;
            GenerateFilterMenu.Items.Add(menuItem);
        }

        public void Uncheck(string value)
        {
            // Only headers whose chip has been created have an image entry; the handler never
            // reads the null event args.
            if (__Images.ContainsKey(value))
                Image_MouseUp(__Images[value], null);
        }

        public void AddSeparator(string id = null)
        {
            var separator = new Separator();
            // A null id is stored as is, so SetVisibility(null) can find this separator.
            __Controls[separator] = id;
            GenerateFilterMenu.Items.Add(separator);
        }

        public void SetVisibility(string id, Visibility visibility)
        {
            // The first control registered with the id wins; for an unknown id the default pair
            // has a null Key.
            var pair = __Controls.FirstOrDefault(e => e.Value == id);
            if (pair.Key == null)
                return;
            pair.Key.Visibility = visibility;
        }

        private void FilterMenu_Click(object sender, EventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem == null)
                return;
            var header = menuItem.Header as string;
            // Stops here when the header has no stored value; when this returns true the callback
            // has already run.
            if (!SendAction(header, true))
                return;
            // With MustAddNewItem false the callback fires, but no chip appears and the item stays
            // enabled, so it can be chosen again.
            if (!__MustAddNewItem)
                return;
            AddNewFilterParameterToPanel(header);
            menuItem.IsChecked = true;
            // Disabling the item prevents a second chip for the same header.
            menuItem.IsEnabled = false;
        }

        private void AddNewFilterParameterToPanel(string header)
        {
            var stackPanel = new StackPanel() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 5, 0) };
            var filterParameterNameTextBlock = new TextBlock() { Text = header, VerticalAlignment = VerticalAlignment.Center };
            stackPanel.Children.Add(filterParameterNameTextBlock);
            // Tag carries the header back to Image_MouseUp.
            var closeImage = new Image() { Style = FindResource("FilterCloseImage") as Style, Margin = new Thickness(3, 0, 3, 0),
                            HorizontalAlignment = HorizontalAlignment.Right, Tag = header};
            closeImage.MouseUp += Image_MouseUp;
            closeImage.Width = 15;
            stackPanel.Children.Add(closeImage);
            __MenuPanel.Children.Add(stackPanel);
            __Images[header] = closeImage;
        }

        private MenuItem GetMenuItemByheader(string header) => GenerateFilterMenu.Items.OfType<MenuItem>().FirstOrDefault(menuItem => menuItem.Header as string == header);

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var image = sender as Image;
            if (image == null)
                return;
            var header = image.Tag as string;
            if (!SendAction(header, false))
                return;
            // The chip is the StackPanel that holds both the text and this image.
            __MenuPanel.Children.Remove(image.Parent as StackPanel);
            var menuItem = GetMenuItemByheader(header);
            if (menuItem == null)
                return;
            menuItem.IsChecked = false;
            menuItem.IsEnabled = true;
        }

        /// <summary>
        /// Returns true only when the header has a stored value, whether or not a callback is
        /// attached.
        /// </summary>
        private bool SendAction(string header, bool isChecked)
        {
            if (string.IsNullOrEmpty(header))
                return false;
            if (!__Values.ContainsKey(header))
                return false;
            var filterValue = __Values[header];
            if (OnFilterChangeAction != null)
                OnFilterChangeAction(filterValue, isChecked);
            return true;
        }

        [SuppressMessage("Style", "IDE1006")]
        private readonly Dictionary<string, string> __Values;

        [SuppressMessage("Style", "IDE1006")]
        private readonly Dictionary<string, Image> __Images;

        [SuppressMessage("Style", "IDE1006")]
        private Dictionary<Control, string> __Controls;

        [SuppressMessage("Style", "IDE1006")]
        private StackPanel __MenuPanel;

        [SuppressMessage("Style", "IDE1006")]
        private bool __MustAddNewItem;

        public Action<string, bool> OnFilterChangeAction;
    }
}
