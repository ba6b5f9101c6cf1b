/*
 * Builds a plain-text list of songs from the whole library, from a chosen setlist or from a chosen
 * collection, and shows it in tbList for copying. Generate picks the source from cbFrom and
 * cbSetlist. It orders the songs with Sort and CompareSongs, using the field in _sort and the
 * direction in _ascending, and turns each song into one line with GetSongText. GetSongText either
 * joins the checked fields with commas or fills in a bracketed format string from tbFormat, and
 * ShowExample runs it on a fixed sample song as a preview. Nearly every control handler refreshes
 * the preview, the list or both, and _initializing keeps all of this idle until the constructor
 * has set its fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using LibraryStorage;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for GenerateSongListDialog.xaml
    /// </summary>
    public partial class GenerateSongListDialog : Window
    {
        private LibraryDataManager _ldm;
        /// <summary>
        /// Sample song, filled in by the data constructor and rendered by ShowExample, so the user
        /// sees the effect of the format settings on one line.
        /// </summary>
        private Song _example = new Song();

        /// <summary>
        /// The member order matters: cbSort_SelectionChanged casts the sort box's selected index
        /// straight to this type, so index 0 sorts by Title, 1 by Artist, 2 by Album and so on.
        /// </summary>
        private enum FormatField
        {
            Title, Artist, Album, Genre, Difficulty, Key, Custom, SourceType
        }
        /// <summary>
        /// Starts as Title, the default enum value, until cbSort reports a selection.
        /// </summary>
        private FormatField _sort;

        /// <summary>
        /// While this is true, Generate and GetSongText return at once, so handlers that run before
        /// the data constructor finishes do no work. The parameterless constructor never clears it.
        /// </summary>
        private bool _initializing = true;
        private bool _ascending = true;

        /// <summary>
        /// Maps the words found between brackets in the format string to fields. "Book" and "Album"
        /// both give the album field, and lookups are case-sensitive, so "[title]" stays as literal
        /// text.
        /// </summary>
        private Dictionary<string, FormatField> _formatMap = new Dictionary<string, FormatField>()
        {
            {"Title", FormatField.Title},
            {"Artist", FormatField.Artist},
            {"Book", FormatField.Album},
            {"Album", FormatField.Album},
            {"Genre", FormatField.Genre},
            {"Difficulty", FormatField.Difficulty},
            {"Key", FormatField.Key},
            {"Custom", FormatField.Custom},
            {"SourceType", FormatField.SourceType}
        };

        /// <summary>
        /// Leaves _ldm unset and _initializing true, so a dialog built this way never generates a
        /// list.
        /// </summary>
        public GenerateSongListDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Comparison used by List.Sort. Text fields use ordinal comparison, where every uppercase
        /// letter sorts before any lowercase one ("Zebra" comes before "apple"). Difficulty and
        /// SongKey use their own CompareTo, and the result is negated when sorting descending.
        /// SourceType and any other field compare as equal, so their relative order is left to
        /// List.Sort.
        /// </summary>
        public int CompareSongs(Song song1, Song song2)
        {
            switch (_sort)
            {
                case FormatField.Title:
                    return String.Compare(song1.Title, song2.Title, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                case FormatField.Artist:
                    return String.Compare(song1.Artist, song2.Artist, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                case FormatField.Album:
                    return String.Compare(song1.Book, song2.Book, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                case FormatField.Genre:
                    return String.Compare(song1.Genre, song2.Genre, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                case FormatField.Difficulty:
                    return (song1.Difficulty.CompareTo(song2.Difficulty)) * (_ascending ? 1 : -1);
                case FormatField.Key:
                    return (song1.SongKey.CompareTo(song2.SongKey)) * (_ascending ? 1 : -1);
                case FormatField.Custom:
                    return String.Compare(song1.Custom, song2.Custom, StringComparison.Ordinal) * (_ascending ? 1 : -1);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// For Title ascending, returns the caller's list as it stands. Any other setting sorts a
        /// copy, so the list owned by the library data manager keeps its order.
        /// </summary>
        private List<Song> Sort(List<Song> songs)
        {
            if (_sort == FormatField.Title && _ascending)
                return songs;

            var list = new List<Song>(songs);
            list.Sort(CompareSongs);
            return list;
        }

        public GenerateSongListDialog(LibraryDataManager ldm)
        {
            _ldm = ldm;
            InitializeComponent();
            // The format text is also applied when the box loses focus, not only when Return is
            // pressed.
            this.tbFormat.LostFocus += tbFormat_LostFocus;

            _example.Title = "Let It Be";
            _example.Artist = "The Beatles";
            _example.Book = "Let It Be";
            _example.Genre = "Rock";
            _example.Difficulty = 0;
            _example.SongKey = Song.Key.A;
            _example.Custom = "Piano";

            // Cleared only after _ldm and the sample song are set, so the Generate call below is
            // the first one that does any work.
            _initializing = false;
            Generate();

            ShowExample();
        }

        /// <summary>
        /// Regenerates only in custom format mode, because otherwise the format text does not
        /// affect the output.
        /// </summary>
        void tbFormat_LostFocus(object sender, RoutedEventArgs e)
        {
            if (cbFormat.IsChecked == true)
            {
                Generate();
            }
        }

        private void Generate()
        {
            if (_initializing)
                return;

            try
            {
                List<Song> songs = null;
                // Source index 0 is the whole library, 1 is a setlist and anything else is a
                // collection. Setlists and collections are indexed by cbSetlist, so with nothing
                // selected there the index is -1 and the lookup throws into the catch below.
                if (cbFrom.SelectedIndex == 0)
                {
                    songs = _ldm.Songs;
                }
                else if(cbFrom.SelectedIndex == 1)
                {
                    songs = _ldm.Setlists[cbSetlist.SelectedIndex].Songs;
                }
                else
                {
                    songs = _ldm.Collections[cbSetlist.SelectedIndex].Songs;
                }

                songs = Sort(songs);

                // The capacity is a guess of ten characters per song; the builder grows if the
                // lines are longer.
                StringBuilder sb = new StringBuilder(songs.Count * 10);

                foreach (var song in songs)
                {
                    sb.AppendLine(this.GetSongText(song));
                }

                tbList.Text = sb.ToString();
            }
            catch (Exception)
            {
                // Any failure, including a bad index, leaves tbList as it was and shows this
                // message.
                MessageBox.Show("Unable to generate list. Selection may have been out of range.", "Error Generating List");
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void cbSetlist_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing or refilling the box can leave no selection (-1). That case is skipped so
            // Generate does not take the out-of-range path.
            if (cbSetlist.SelectedIndex >= 0)
            {
                Generate();
            }
        }

        private void cbFrom_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The setlist/collection box can be used only when the source is not the whole
            // library.
            cbSetlist.IsEnabled = (cbFrom.SelectedIndex >= 1);

            if (cbFrom.SelectedIndex == 1)
            {
                // Both branches rebuild the item list, so item positions line up with
                // _ldm.Setlists or _ldm.Collections as Generate expects. The else branch also runs
                // for index 0 and fills the disabled box with collections.
                cbSetlist.Items.Clear();
                foreach (Setlist set in _ldm.Setlists)
                {
                    cbSetlist.Items.Add(set.Name);
                }
            }
            else
            {
                cbSetlist.Items.Clear();
                foreach (Collection collection in _ldm.Collections)
                {
                    cbSetlist.Items.Add(collection.Name);
                }
            }

            // After Clear nothing is selected in cbSetlist, so for a setlist or collection the
            // list is regenerated only once the user picks an entry there.
            if (cbFrom.SelectedIndex == 0 || cbSetlist.SelectedIndex >= 0)
            {
                Generate();
            }
        }

        private void copyButton_Click(object sender, RoutedEventArgs e)
        {
            // Selects all the text so Copy puts the whole list on the clipboard, then drops the
            // selection again.
            tbList.SelectAll();
            tbList.Copy();
            tbList.SelectionLength = 0;
        }

        private string GetSongText(Song song)
        {
            if (_initializing)
                return "";

            StringBuilder sb = new StringBuilder(100);

            try
            {
                if (cbFormat.IsChecked == true)
                {
                    // Splitting on both bracket characters drops the brackets and keeps the text
                    // between them. Each piece that is a key in _formatMap is replaced by the
                    // song's value, and every other piece is copied literally. Example: "[Title] -
                    // [Artist]" splits into "", "Title", " - ", "Artist", "" and yields the title,
                    // " - " and the artist. A bare word such as Title outside brackets is replaced
                    // too.
                    var words = tbFormat.Text.Split(new char[] { '[', ']' });

                    foreach (var word in words)
                    {
                        FormatField field;

                        if (_formatMap.TryGetValue(word, out field))
                        {
                            switch (field)
                            {
                                case FormatField.Title:
                                    sb.Append(song.Title);
                                    break;
                                case FormatField.Artist:
                                    sb.Append(song.Artist);
                                    break;
                                case FormatField.Album:
                                    sb.Append(song.Book);
                                    break;
                                case FormatField.Genre:
                                    sb.Append(song.Genre);
                                    break;
                                case FormatField.Difficulty:
                                    // A difficulty of zero is written as the text " None" instead
                                    // of the number.
                                    sb.Append(song.Difficulty == 0 ? " None" : song.Difficulty.ToString());
                                    break;
                                case FormatField.Key:
                                    sb.Append(song.KeyText);
                                    break;
                                case FormatField.Custom:
                                    sb.Append(song.Custom);
                                    break;
                                case FormatField.SourceType:
                                    sb.Append(song.SourceTypeString);
                                    break;
                            }
                        }
                        else
                        {
                            sb.Append(word);
                        }
                    }
                }
                else
                {
                    // Checked fields are appended in this fixed order. A ", " goes before a field
                    // only when something is already written, so no leading separator appears.
                    if (cbTitle.IsChecked == true)
                    {
                        sb.Append(song.Title);
                    }

                    if (cbArtist.IsChecked == true)
                    {
                        if (sb.Length > 0)
                            sb.Append(", ");

                        sb.Append(song.Artist);
                    }

                    if (cbAlbum.IsChecked == true)
                    {
                        if (sb.Length > 0)
                            sb.Append(", ");

                        sb.Append(song.Book);
                    }

                    if (cbGenre.IsChecked == true)
                    {
                        if (sb.Length > 0)
                            sb.Append(", ");

                        sb.Append(song.Genre);
                    }

                    if (cbDifficulty.IsChecked == true)
                    {
                        if (sb.Length > 0)
                            sb.Append(", ");

                        sb.Append(song.Difficulty == 0 ? " None" : song.Difficulty.ToString());
                    }

                    if (cbKey.IsChecked == true)
                    {
                        if (sb.Length > 0)
                            sb.Append(", ");

                        sb.Append(song.KeyText);
                    }

                    // The custom field is skipped when it is empty, so no trailing ", " is left.
                    if (cbCustom.IsChecked == true && song.Custom.Length > 0)
                    {
                        if (sb.Length > 0)
                            sb.Append(", ");

                        sb.Append(song.Custom);
                    }
                }

                // If nothing was written, as when every box is unchecked or the format string
                // produced no text, the line falls back to the title.
                if (sb.Length == 0)
                {
                    sb.Append(song.Title);
                }
            }
            catch (Exception)
            {
                // Any exception replaces the partial line with this marker text for that song.
                sb.Clear();
                sb.Append("Error with format string");
            }


            return sb.ToString();
        }

        private void ShowExample()
        {
            // Guards against the text box not yet being assigned when a handler calls this early.
            if (this.tbExample != null)
                this.tbExample.Text = GetSongText(_example);
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("The custom format field lets you generate the output however you want. "+
                "The following keywords are recognized for song metadata:\r\n\r\n" +
                "[Title] - Outputs the title\r\n" +
                "[Artist] - Outputs the artist\r\n" +
                "[Album] or [Book] - Outputs the album/book\r\n" +
                "[Genre] - Outputs the genre\r\n" +
                "[Difficulty] - Outputs the difficulty\r\n" +
                "[Key] - Outputs the key\r\n" +
                "[Custom] - Outputs the custom field value\r\n" +
                "[SourceType] - Outputs the source type\r\n\r\n"+
                "Press enter after changing the format string (or click on another control) to have it take effect immediately.", "Custom Format Help", MessageBoxButton.OK, MessageBoxImage.Question);
        }

        private void cbKey_Checked(object sender, RoutedEventArgs e)
        {
            ShowExample();
            Generate();
        }

        private void cbGenre_Checked(object sender, RoutedEventArgs e)
        {
            ShowExample();
            Generate();
        }

        private void cbArtist_Checked(object sender, RoutedEventArgs e)
        {
            ShowExample();
            Generate();
        }

        private void cbDifficulty_Checked(object sender, RoutedEventArgs e)
        {
            ShowExample();
            Generate();
        }

        private void cbTitle_Checked(object sender, RoutedEventArgs e)
        {
            ShowExample();
            Generate();
        }

        private void cbAlbum_Checked(object sender, RoutedEventArgs e)
        {
            ShowExample();
            Generate();
        }

        private void cbCustom_Checked(object sender, RoutedEventArgs e)
        {
            ShowExample();
            Generate();
        }

        private void cbFormat_Checked(object sender, RoutedEventArgs e)
        {
            // Custom format mode disables the individual field boxes. A null (indeterminate) state
            // also disables them, since only false enables them.
            bool enabled = cbFormat.IsChecked == false;

            cbAlbum.IsEnabled = enabled;
            cbTitle.IsEnabled = enabled;
            cbArtist.IsEnabled = enabled;
            cbGenre.IsEnabled = enabled;
            cbKey.IsEnabled = enabled;
            cbDifficulty.IsEnabled = enabled;
            cbCustom.IsEnabled = enabled;

            ShowExample();
            Generate();
        }

        /// <summary>
        /// Typing refreshes only the sample line; the full list waits for Return or loss of focus.
        /// </summary>
        private void tbFormat_TextChanged(object sender, TextChangedEventArgs e)
        {
            ShowExample();
        }

        private void tbFormat_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                ShowExample();
                Generate();
            }
        }

        private void cbSort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbSort.SelectedIndex >= 0)
            {
                // Relies on the item order in cbSort matching FormatField, as noted on the enum.
                _sort = (FormatField)cbSort.SelectedIndex;
                Generate();
            }
        }

        private void cbAscending_Checked(object sender, RoutedEventArgs e)
        {
            // An indeterminate state counts as descending.
            _ascending = cbAscending.IsChecked ?? false;
            Generate();
        }
    }
}
