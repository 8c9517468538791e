/*
 * Counts how many TreeViewItem ancestors a tree item has in the visual tree. GetParent walks up
 * past any other visuals until it reaches a TreeViewItem or the TreeView, and GetDepth recurses on
 * that parent, so a top-level item has depth 0.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GUILib.Extensions
{
    public static class TreeViewItemExtensions
    {
        public static int GetDepth(this TreeViewItem item)
        {
            TreeViewItem parent = GetParent(item);
            return parent != null ? GetDepth(parent) + 1 : 0;
        }

        private static TreeViewItem GetParent(TreeViewItem item)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(item);

            while (!(parent is TreeViewItem || parent is TreeView))
            {
                if (parent == null) return null;
                parent = VisualTreeHelper.GetParent(parent);
            }

            return parent as TreeViewItem;
        }
    }
}
