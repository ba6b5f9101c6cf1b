/*
 * Asks the user to confirm a deletion and whether images should be deleted too; the caller reads
 * DeleteImages once the dialog has closed.
 */
using System.Windows;
using System.Windows.Controls;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for ConfirmDeleteDialog.xaml
    /// </summary>
    public partial class ConfirmDeleteDialog : Window
    {
        public ConfirmDeleteDialog()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate checkbox counts as false; on Cancel this line never runs, so
            // DeleteImages keeps its initial value of true.
            _delete = cbDelete.IsChecked ?? false;
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private bool _delete = true;

        public bool DeleteImages
        {
            get
            {
                return _delete;
            }
        }
    }
}
