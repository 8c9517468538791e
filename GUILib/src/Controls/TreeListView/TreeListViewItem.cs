using System.Windows.Controls;
using System.Windows;

namespace GUILib.Controls.TreeListView
{
    /// <summary>
    /// Элемент списка представления дерева
    /// </summary>
    public class TreeListViewItem : TreeViewItem
    {
        /// <summary>
        /// Уровень
        /// </summary>
        private int __Level = -1;

        /// <summary>
        /// Получить уровень
        /// </summary>
        /// <returns></returns>
        public int Level
        {
            get
            {
                // -1 means the level is not computed yet. It is cached on first read, so later
                // reads do not walk up the tree again. If the first read happens before the item
                // has a parent, the result is 0 and stays 0.
                if (__Level == -1)
                {
                    //Лвл = РодительКонейнера.Лвл + 1
                    __Level = (ItemsControl.ItemsControlFromItemContainer(this) is TreeListViewItem ? ((TreeListViewItem)ItemsControl.ItemsControlFromItemContainer(this)).Level + 1 : 0);
                }
                return __Level;
            }
        }

        /// <summary>
        /// Получить эл. листа для контейнера
        /// </summary>
        /// <returns></returns>
        protected override DependencyObject GetContainerForItemOverride()
        {
            // Nested items also get TreeListViewItem containers, which keeps the recursive Level
            // lookup working at every depth.
            return new TreeListViewItem();
        }

        /// <summary>
        /// Определяем является ли этот элемент он себе контейнером
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is TreeListViewItem;
        }
    }
}
