using System.Windows;
using System.Windows.Controls;

namespace GUILib.Controls.TreeListView
{
    /// <summary>
    /// Представление в виде дерева
    /// </summary>
    public class TreeListView : TreeView
    {
        /// <summary>
        /// Поучить контейнер так сказать для содежимого дерева
        /// </summary>
        /// <returns></returns>
        protected override DependencyObject GetContainerForItemOverride()
        {
            // Children are generated as TreeListViewItem, so every item in the tree can work out
            // its own Level.
            return new TreeListViewItem();
        }

        /// <summary>
        /// В каком случае содержимое является собойм контейнером
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // Items that are already TreeListViewItem are used as they are instead of being
            // wrapped in another container.
            return item is TreeListViewItem;
        }
    }
}
