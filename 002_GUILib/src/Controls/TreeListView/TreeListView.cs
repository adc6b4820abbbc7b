/*
 * Makes a TreeView create a TreeListViewItem as each item's container, and uses an item directly
 * when it already is a TreeListViewItem instead of wrapping it.
 */
using System.Windows;
using System.Windows.Controls;

namespace GUILib.Controls.TreeListView
{
    /// <summary>
    /// TreeView whose item containers are TreeListViewItem.
    /// </summary>
    public class TreeListView : TreeView
    {
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new TreeListViewItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return (item is TreeListViewItem);
        }
    }
}
