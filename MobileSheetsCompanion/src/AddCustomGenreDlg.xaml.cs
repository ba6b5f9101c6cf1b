/*
 * Lets the user add a new custom genre or rename an existing one, checking while they type that
 * the name is not already taken. The two-argument constructor opens in add mode. The four-argument
 * one opens in edit mode, with the old name preselected and a song whose genre follows the rename.
 * Each edit runs tbName_TextChanged, which calls NameInUse to enable or disable OK. OK writes
 * through the LibraryDataManager and closes with DialogResult true only when that write succeeds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LibraryStorage;
using System.Collections.ObjectModel;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for AddCustomGenreDlg.xaml
    /// </summary>
    public partial class AddCustomGenreDlg : Window
    {
        /// <summary>
        /// Name being edited; in edit mode NameInUse treats it as free, so leaving the name
        /// unchanged is still accepted.
        /// </summary>
        private String _startingName = "";
        private bool _isEdit = false;
        private LibraryDataManager _ldm;
        /// <summary>
        /// Collection handed to AddCustomGenre in add mode; edit mode passes only the old and new
        /// names to UpdateCustomGenre.
        /// </summary>
        private ObservableCollection<CustomGenre> _parentList;
        private Song _curSong;

        public AddCustomGenreDlg()
        {
            InitializeComponent();
        }

        public AddCustomGenreDlg(LibraryDataManager ldm, ObservableCollection<CustomGenre> parentList)
        {
            InitializeComponent();
            _ldm = ldm;
            _parentList = parentList;
            tbName.Focus();
        }

        public AddCustomGenreDlg(LibraryDataManager ldm, String name, ObservableCollection<CustomGenre> parentList, Song curSong)
        {
            InitializeComponent();
            _ldm = ldm;
            _isEdit = true;
            _startingName = name;
            _parentList = parentList;

            tbName.Text = _startingName;
            tbName.Focus();
            tbName.SelectAll();
            _curSong = curSong;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The name is saved trimmed; the duplicate check in tbName_TextChanged already ran on
            // the trimmed text.
            tbName.Text = tbName.Text.Trim();
            if (!_isEdit)
            {
                // On a failed write the dialog stays open, so the user can change the name or
                // cancel.
                if (!_ldm.AddCustomGenre(tbName.Text, _parentList))
                {
                    MessageBox.Show("Unable to add custom genre to database");
                    return;
                }
            }
            else
            {
                if (!_ldm.UpdateCustomGenre(_startingName, tbName.Text))
                {
                    MessageBox.Show("Unable to modify custom genre in database");
                    return;
                }

                // The song follows the rename only when its genre held the old name, e.g. a song
                // with genre 'Jazz' while 'Jazz' is renamed gets the new name.
                if (_startingName.Equals(_curSong.Genre))
                {
                    _curSong.Genre = tbName.Text;
                }
            }
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void tbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // OK is disabled for blank or whitespace-only text and for any name NameInUse reports
            // as taken.
            btnOK.IsEnabled = tbName.Text.Trim().Length > 0 && !NameInUse(tbName.Text.Trim());
        }

        /// <summary>
        /// Returns true when name matches a custom genre or an entry in MainWindow.GenreList,
        /// compared case-sensitively with String.Equals. As a side effect it shows the warning
        /// label and yellow background, or hides the label and clears the background when the name
        /// is free.
        /// </summary>
        public bool NameInUse(String name)
        {
            if (_isEdit && _startingName.Equals(name))
            {
                return false;
            }

            foreach (CustomGenre g in _ldm.CustomGenres)
            {
                if (g.Name.Equals(name))
                {
                    warningLabel.Visibility = Visibility.Visible;
                    tbName.Background = new SolidColorBrush(Colors.Yellow);
                    return true;
                }
            }

            // Built-in genres are checked after custom ones, and a match in either list shows the
            // same warning.
            foreach (String s in MainWindow.GenreList)
            {
                if (s.Equals(name))
                {
                    warningLabel.Visibility = Visibility.Visible;
                    tbName.Background = new SolidColorBrush(Colors.Yellow);
                    return true;
                }
            }
            warningLabel.Visibility = Visibility.Collapsed;
            tbName.Background = null;
            return false;
        }
    }
}
