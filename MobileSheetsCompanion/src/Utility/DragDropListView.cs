using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Utility
{
    /// <summary>
    /// A ListView whose rows are MyListViewItems, so a press on an already selected row keeps the
    /// whole selection and can start a drag of every selected item.
    /// </summary>
    public class DragDropListView : ListView
    {
        /// <Summary>
        /// Override of GetContainerForItemOverride function
        /// </Summary>
        /// <Returns>MyListViewItem Class</Returns>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new MyListViewItem();
        }
    }

    public class MyListViewItem : ListViewItem
    {
        /// <Summary>
        /// Override the mouse enter event to do nothing. This is done to stop hovering
        /// when multiple items have been selected
        /// </Summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
        }

        /// <Summary>
        /// Override the mouse left button down event to do nothing. This is done to stop selecting multiple
        /// items without using CTRL or Shift key when multiple items have been selected
        /// </Summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
        }

        /// <Summary>
        /// Override the mouse left button up event to select the item on release
        /// </Summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
        }
    }
}
