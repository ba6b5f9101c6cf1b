/*
 * Displays USB help. A hyperlink click opens the link's absolute URI with Process.Start and marks
 * the navigation handled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Diagnostics;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for UsbHelpDialog.xaml
    /// </summary>
    public partial class UsbHelpDialog : Window
    {
        public UsbHelpDialog()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
