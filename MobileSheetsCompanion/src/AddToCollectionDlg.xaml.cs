/*
 * Shows the library's collections in a list and closes with DialogResult true once the user picks
 * one, either by double-clicking an entry or by selecting it and pressing OK. The chosen
 * collection is left in SelectedObject for the caller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LibraryStorage;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for AddToCollectionDlg.xaml
    /// </summary>
    public partial class AddToCollectionDlg : Window
    {
        LibraryDataManager _ldm;
        public Collection SelectedObject { get; set; }

        public AddToCollectionDlg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The list is bound straight to the manager's Collections, so each ListBoxItem's Content
        /// is a Collection.
        /// </summary>
        public AddToCollectionDlg(LibraryDataManager ldm)
        {
            InitializeComponent();
            this._ldm = ldm;
            collectionList.ItemsSource = _ldm.Collections;
        }

        /// <summary>
        /// Hit-tests the click point and walks up the visual tree to the enclosing ListBoxItem, so
        /// a double-click on empty list space or the scroll bar picks nothing and leaves the dialog
        /// open.
        /// </summary>
        private void collectionList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            HitTestResult result = VisualTreeHelper.HitTest(collectionList, e.GetPosition(collectionList));
            DependencyObject dep = result == null ? null : result.VisualHit;
            while (dep != null)
            {
                if (dep is ListBoxItem)
                {
                    break;
                }
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (dep != null)
            {
                Collection col = (Collection)((ListBoxItem)dep).Content;
                if (col != null)
                {
                    SelectedObject = col;
                    DialogResult = true;
                    Close();
                }
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // OK is only enabled while an item is selected.
            SelectedObject = (Collection)collectionList.SelectedItem;
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Keeps OK disabled while nothing is selected, which is what lets btnOK_Click cast
        /// SelectedItem without a null check.
        /// </summary>
        private void collectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnOK.IsEnabled = collectionList.SelectedIndex >= 0;
        }
    }
}
