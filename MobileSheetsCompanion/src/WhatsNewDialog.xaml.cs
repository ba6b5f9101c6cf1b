/*
 * Shows an informational window whose OK button only closes it, without setting DialogResult or
 * keeping any state.
 */
using System.Windows;
using System.Windows.Controls;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for WhatsNewDialog.xaml
    /// </summary>
    public partial class WhatsNewDialog : Window
    {
        public WhatsNewDialog()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
