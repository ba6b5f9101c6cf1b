using System;
using System.Windows;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for PasswordRequestDialog.xaml
    /// </summary>
    public partial class PasswordRequestDialog : Window
    {
        public PasswordRequestDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// password is the one last tried (empty at first); it starts in the box so it can be
        /// corrected.
        /// </summary>
        public PasswordRequestDialog(String file, String password)
        {
            InitializeComponent();
            tbFile.Text = "Enter the password for " + System.IO.Path.GetFileName(file) + ":";
            tbFile.ToolTip = file;
            pbPassword.Password = password ?? "";
            pbPassword.Focus();
        }

        /// <summary>
        /// Read only after ShowDialog returned true.
        /// </summary>
        public String Password
        {
            get { return pbPassword.Password; }
        }

        public bool SavePassword
        {
            get { return cbSave.IsChecked == true; }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
