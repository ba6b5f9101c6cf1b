/*
 * Lets the user pick one setlist from the library, returning it through SelectedObject with
 * DialogResult true, either by pressing OK or by double-clicking an entry. Only the constructor
 * that takes a LibraryDataManager binds the list here; the parameterless one sets no items.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LibraryStorage;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for AddToSetlistDlg.xaml
    /// </summary>
    public partial class AddToSetlistDlg : Window
    {
        LibraryDataManager _ldm;
        public Setlist SelectedObject { get; set; }

        public AddToSetlistDlg()
        {
            InitializeComponent();
        }

        public AddToSetlistDlg(LibraryDataManager ldm)
        {
            InitializeComponent();
            this._ldm = ldm;
            setlistList.ItemsSource = _ldm.Setlists;
        }

        private void setlistList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click can land on any part of the item template, so the loop climbs from
            // the visual that was hit up to the enclosing ListBoxItem; if there is none, nothing
            // happens.
            HitTestResult result = VisualTreeHelper.HitTest(setlistList, e.GetPosition(setlistList));
            DependencyObject dep = result.VisualHit;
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
                // With ItemsSource bound to Setlists, each container's Content is the Setlist
                // itself.
                Setlist st = (Setlist)((ListBoxItem)dep).Content;
                if (st != null)
                {
                    SelectedObject = st;
                    DialogResult = true;
                    Close();
                }
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            SelectedObject = (Setlist)setlistList.SelectedItem;
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void setlistList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, which disables OK.
            btnOK.IsEnabled = setlistList.SelectedIndex >= 0;
        }
    }
}
