namespace GUILib
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    public class ListViewHelpers
    {
        // Returns the selected items in the ListView in the order of presented, instead of selection
        //  From http://stackoverflow.com/a/9951907
        /// <summary>
        /// Same as ListView.SelectedItems except that returns them
        /// in the order of presented, instead of selection
        /// Allows SelectionMode="Extended" with drag gestures to have a known order
        /// </summary>
        public static IList SortedSelectedItems(ListView listView)
        {
            // Working copy so matched entries can be removed, shrinking the inner search and
            // matching duplicates at most once.
            ArrayList selectedItems = new ArrayList(listView.SelectedItems);

            // Items reflects the current sort and filter, which sets the returned order.
            IList filteredItemsList = listView.Items;
            int filteredItemsCount = filteredItemsList.Count;
            List<object> orderedSelectedItems = new List<object>();
            for (int i = 0; i < filteredItemsCount; i++)
            {
                object item = filteredItemsList[i];
                for (int j = 0; j < selectedItems.Count; j++)
                {
                    object selectedItem = selectedItems[j];
                    // Reference comparison: value-type items boxed separately never match,
                    // triggering the fallback below.
                    if (item == selectedItem)
                    {
                        orderedSelectedItems.Add(selectedItem);
                        selectedItems.RemoveAt(j);
                        break;
                    }
                }
            }

            // When any selected item was not matched, the unordered selection is returned instead
            // of a partial list.
            if (orderedSelectedItems.Count != listView.SelectedItems.Count)
            {
                // Abort if we encounter any problems
                return listView.SelectedItems;
            }

            return orderedSelectedItems;
        }
    }
}
