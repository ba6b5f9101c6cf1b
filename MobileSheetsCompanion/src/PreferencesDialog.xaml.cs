/*
 * Edits default values for source, artist, album, custom text, genre, key, difficulty, storage
 * location and two flags. The constructor copies the given Preferences into the controls and, when
 * a library is passed, fills the artist, album, custom and genre choices from it. OK copies the
 * controls back into that same Preferences object while writing each value as one line of
 * prefs.txt under the application data folder, and it closes the dialog only if the write
 * succeeds. Reset changes only the controls, and the GotFocus handlers select the text of the
 * editable combo boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using LibraryStorage;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for PreferencesDialog.xaml
    /// </summary>
    public partial class PreferencesDialog : Window
    {
        /// <summary>
        /// This value has no control. It is taken from the constructor and written back unchanged
        /// by OK, so saving keeps its line in the file.
        /// </summary>
        bool _updatesEnabled = true;
        Preferences _prefs;

        public PreferencesDialog()
        {
            InitializeComponent();
        }

        public PreferencesDialog(Preferences prefs, LibraryDataManager ldm, bool updatesEnabled)
        {
            InitializeComponent();

            this._prefs = prefs;
            // The source enum is shown by position and cast back in OK, so enum values must match
            // the order of the combo box items.
            cbSource.SelectedIndex = (int)prefs._defaultSource;
            cbKey.SelectedIndex = prefs._defaultKey;
            cbDifficulty.SelectedIndex = prefs._defaultDifficulty;
            tbArtist.Text = prefs._defaultArtist;
            tbAlbum.Text = prefs._defaultAlbum;
            tbCustom.Text = prefs._defaultCustom;
            _updatesEnabled = updatesEnabled;

            if (ldm != null)
            {
                tbArtist.ItemsSource = ldm.Artists;
                tbAlbum.ItemsSource = ldm.Books;

                // The dictionary only records Custom values already seen, so the list holds the
                // first song for each distinct non-empty Custom text. For example, songs with
                // Custom "A", "A" and "" give a one-item list.
                var map = new Dictionary<string, Song>();
                List<Song> customList = new List<Song>();
                foreach (Song s in ldm.Songs)
                {
                    Song t;
                    if (s.Custom.Length > 0 && ! map.TryGetValue(s.Custom, out t))
                    {
                        map[s.Custom] = s;
                        customList.Add(s);
                    }
                    
                }
                tbCustom.ItemsSource = customList;
            }

            // custom genres
            if(ldm != null && ldm.CustomGenres.Count > 0)
            {
                // The built-in genres and the library's custom genre names are merged, sorted and
                // replace the combo box items. Without custom genres, the existing items are kept.
                var genreList = new List<string>();
                genreList.AddRange(MainWindow.GenreList);
                foreach(var x in ldm.CustomGenres)
                {
                    genreList.Add(x.Name);
                }
                genreList.Sort();
                cbGenre.Items.Clear();
                foreach(string s in genreList)
                {
                    cbGenre.Items.Add(s);
                }
            }
            // A saved genre missing from the list is appended so it can still be shown as
            // selected.
            if (!cbGenre.Items.Contains(prefs._defaultGenre))
            {
                cbGenre.Items.Add(prefs._defaultGenre);
            }
            cbGenre.SelectedItem = prefs._defaultGenre;

            // other stuff
            cbStorage.SelectedIndex = this._prefs._defaultStorageLocation - 1;
            cbAddAfterConvert.IsChecked = _prefs._defaultAddAfterConvert;
            cbSubDirs.IsChecked = _prefs._defaultCreateSubDirs;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If the MobileSheetsCompanion folder does not exist, the StreamWriter constructor
                // throws and the catch below reports it.
                string filename = System.Environment.GetFolderPath
            (System.Environment.SpecialFolder.ApplicationData)
            + @"\MobileSheetsCompanion\prefs.txt";

                // The line order here is the file format, so any reader of prefs.txt depends on
                // it. Each _prefs field is set just before its line is written, so an exception
                // midway leaves the earlier fields changed.
                using (TextWriter tf = new StreamWriter(filename))
                {
                    _prefs._defaultSource = (Song.SourceType)cbSource.SelectedIndex;
                    tf.WriteLine(cbSource.SelectedIndex);
                    _prefs._defaultArtist = tbArtist.Text;
                    tf.WriteLine(tbArtist.Text);
                    _prefs._defaultAlbum = tbAlbum.Text;
                    tf.WriteLine(tbAlbum.Text);
                    _prefs._defaultCustom = tbCustom.Text;
                    tf.WriteLine(tbCustom.Text);
                    // Text is read rather than SelectedItem, so whatever the combo box shows is
                    // saved.
                    _prefs._defaultGenre = cbGenre.Text;
                    tf.WriteLine(_prefs._defaultGenre);
                    _prefs._defaultKey = cbKey.SelectedIndex;
                    tf.WriteLine(_prefs._defaultKey);
                    // This converts back to the one-based location that the constructor subtracted
                    // from. For example, index 0 saves as 1.
                    _prefs._defaultStorageLocation = cbStorage.SelectedIndex + 1;
                    tf.WriteLine(_prefs._defaultStorageLocation);
                    // IsChecked is nullable, so comparing it with true treats the indeterminate
                    // state as false.
                    _prefs._defaultAddAfterConvert = cbAddAfterConvert.IsChecked == true;
                    tf.WriteLine(_prefs._defaultAddAfterConvert ? "true" : "false");
                    tf.WriteLine(_updatesEnabled ? "true" : "false");
                    _prefs._defaultDifficulty = cbDifficulty.SelectedIndex;
                    tf.WriteLine(_prefs._defaultDifficulty);
                    // The app version, written between difficulty and the subdirectory flag.
                    tf.WriteLine(MainWindow.VERSION);
                    _prefs._defaultCreateSubDirs = cbSubDirs.IsChecked == true;
                    tf.WriteLine(_prefs._defaultCreateSubDirs ? "true" : "false");
                    tf.Flush();
                    tf.Close();
                }
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("Unable to write preferences file. Preferences have not been saved", "Unable to Write to Preference File");
                // Returning here skips setting DialogResult, so the dialog stays open for another
                // try or for Cancel.
                return;
            }

            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // Nothing reaches _prefs or the file unless OK is pressed afterwards.
            cbSource.SelectedIndex = 0;
            tbArtist.Text = "Unknown";
            tbAlbum.Text = "Unknown";
            tbCustom.Text = "";
            cbGenre.SelectedItem = "Instrumental";
            cbKey.SelectedIndex = 0;
            cbDifficulty.SelectedIndex = 0;
            cbStorage.SelectedIndex = 0;
            cbSubDirs.IsChecked = true;
            cbAddAfterConvert.IsChecked = false;
        }

        private void tbArtist_GotFocus(object sender, RoutedEventArgs e)
        {
            // The editable ComboBox's inner text box is found by its template part name through
            // FindChild. If the template has not created it yet, nothing is selected.
            TextBox intTextBox = tbArtist.FindChild("PART_EditableTextBox", typeof(TextBox)) as TextBox;
            if (intTextBox == null) return;
            intTextBox.SelectAll();
        }

        private void tbAlbum_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox intTextBox = tbAlbum.FindChild("PART_EditableTextBox", typeof(TextBox)) as TextBox;
            if (intTextBox == null) return;
            intTextBox.SelectAll();
        }

        private void tbCustom_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox intTextBox = tbCustom.FindChild("PART_EditableTextBox", typeof(TextBox)) as TextBox;
            if (intTextBox == null) return;
            intTextBox.SelectAll();
        }
    }
}
