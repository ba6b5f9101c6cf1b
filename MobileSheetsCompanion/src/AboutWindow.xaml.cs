/*
 * Shows an About window whose version label is filled in from code, with a single button that
 * closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            // This must follow InitializeComponent, which creates textVersion.
            textVersion.Text = "Version: 1.5.6";
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
