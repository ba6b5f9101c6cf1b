/*
 * Asks the user for a setlist name in a WPF dialog and reports the choice through DialogResult,
 * true for OK and false for Cancel. OK is enabled only while the text box holds non-whitespace
 * text. Clicking OK stores the trimmed text for callers to read through SetlistName after the
 * dialog closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for SetlistNameDialog.xaml
    /// </summary>
    public partial class SetlistNameDialog : Window
    {
        public SetlistNameDialog()
        {
            InitializeComponent();

            setlistName.Focus();
        }

        public string SetlistName
        {
            get
            {
                return _name;
            }
        }

        public SetlistNameDialog(string name)
        {
            InitializeComponent();
            // Setting Text raises TextChanged, which enables OK when the given name is not blank.
            setlistName.Text = name;

            setlistName.Focus();
        }

        void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        void okButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            // Trimming makes an entry such as "  Gig 1 " come back as "Gig 1".
            _name = setlistName.Text.Trim();
            this.Close();
        }

        private void setlistName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Whitespace-only input such as "   " trims to length 0, which disables OK.
            okButton.IsEnabled = setlistName.Text.Trim().Length > 0;
        }

        /// <summary>
        /// Stays empty unless OK is clicked, so a cancelled dialog yields "".
        /// </summary>
        private string _name = "";


    }
}
