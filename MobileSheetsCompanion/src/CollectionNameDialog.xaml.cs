/*
 * Modal WPF prompt for a collection name, optionally prefilled; the caller checks DialogResult,
 * then reads CollectionName.
 */
using System;
using System.Windows;

namespace MobileSheetsCompanion {
    /// <summary>
    /// Interaction logic for CollectionNameDialog.xaml
    /// </summary>
    public partial class CollectionNameDialog : Window {
        /// <summary>
        /// Stays empty unless OK is clicked, so a cancelled dialog reports an empty name.
        /// </summary>
        private string _name = "";

        public CollectionNameDialog() {
            InitializeComponent();
            collectionName.Focus();
        }

        public string CollectionName {
            get { return _name; }
        }

        public CollectionNameDialog(string name) {
            InitializeComponent();
            // Setting Text raises TextChanged, which sets the OK button's state for the prefilled
            // name.
            collectionName.Text = name;
            collectionName.Focus();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e) {
            this.DialogResult = false;
            Close();
        }

        private void okButton_Click(object sender, RoutedEventArgs e) {
            this.DialogResult = true;
            // Surrounding spaces are removed before the name is stored.
            _name = collectionName.Text.Trim();
            Close();
        }

        private void collectionName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            // Tests the untrimmed length, so any character enables OK.
            okButton.IsEnabled = collectionName.Text.Length > 0;
        }
    }
}
