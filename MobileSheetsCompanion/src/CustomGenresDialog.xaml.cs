/*
 * Shows the library manager's custom genres in a list box and lets the user add, rename or delete
 * them through buttons, a context menu, double-click and the Delete key. A local observable
 * collection is filled from _ldm.CustomGenres at construction and bound to the list. That same
 * collection is handed to AddCustomGenreDlg and to removeCustomGenre. Deletion is refused while a
 * genre in _ldm.Genres whose Type equals the custom genre's name still has songs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LibraryStorage;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for CustomGenresDialog.xaml
    /// </summary>
    public partial class CustomGenresDialog : Window
    {
        /// <summary>
        /// Set only by the two-argument constructor; the parameterless one leaves this and _curSong
        /// null.
        /// </summary>
        private LibraryDataManager _ldm;
        private Song _curSong;
        /// <summary>
        /// Bound as genreList.ItemsSource; being observable, the list box updates when items are
        /// added to or removed from it.
        /// </summary>
        private ObservableCollection<CustomGenre> _genreList = new ObservableCollection<CustomGenre>();

        public CustomGenresDialog()
        {
            InitializeComponent();
        }

        public CustomGenresDialog(LibraryDataManager ldm, Song curSong)
        {
            InitializeComponent();
            _ldm = ldm;
            _curSong = curSong;

            // Create a collection for this
            foreach (var genre in _ldm.CustomGenres)
            {
                _genreList.Add(genre);
            }

            genreList.ItemsSource = _genreList;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // The dialog always reports true on close, whether or not anything changed.
            DialogResult = true;
            Close();
        }

        private void btnDeleteGenre_Click(object sender, RoutedEventArgs e)
        {
            // Assumes a selection exists; the menu and key paths check SelectedIndex first, and
            // SelectionChanged keeps the button disabled without one.
            var genre = (CustomGenre)genreList.SelectedItem;
            var cgName = genre.Name;
            // See if there are any associated songs, fail early
            foreach (var cGenre in _ldm.Genres)
            {
                // Matches by name, e.g. custom genre "Jazz" with a Genre of Type "Jazz" holding 3
                // songs shows the warning and returns before any removal.
                if (cGenre.Type.Equals(cgName) && cGenre.Songs.Count > 0)
                {
                    MessageBox.Show(
                        "You cannot remove a custom genre that still has songs associated with it.",
                        "Custom Genre Not Empty", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Remove
            var result = _ldm.removeCustomGenre(cgName, _genreList);
            if (!result) MessageBox.Show("Error removing custom genre from database.");
        }

        private void btnAddGenre_Click(object sender, RoutedEventArgs e)
        {
            var acgd = new AddCustomGenreDlg(_ldm, _genreList) { Owner = this };
            acgd.ShowDialog();
        }

        private void newGenreMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var acgd = new AddCustomGenreDlg(_ldm, _genreList) { Owner = this };
            acgd.ShowDialog();
        }

        private void renameGenreMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (genreList.SelectedIndex >= 0)
            {
                // Renaming uses the overload that also takes the selected genre's current name and
                // the current song.
                var acgd = new AddCustomGenreDlg(_ldm, ((CustomGenre)genreList.SelectedItem).Name, _genreList, _curSong) { Owner = this };
                acgd.ShowDialog();
            }
        }

        private void deleteGenreMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (genreList.SelectedIndex >= 0)
            {
                // Reuses the button handler; it ignores sender and event args, so nulls are
                // passed.
                btnDeleteGenre_Click(null, null);
            }
        }

        private void genreList_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Walks up the visual tree from the clicked element; ending at null means the click
            // missed every ListBoxItem.
            var hit = VisualTreeHelper.HitTest(genreList, e.GetPosition(genreList));
            DependencyObject obj = hit.VisualHit;
            while (obj != null)
            {
                if (obj is ListBoxItem)
                {
                    break;
                }
                obj = VisualTreeHelper.GetParent(obj);
            }

            if (obj == null)
            {
                // A click on empty space disables rename and delete and dims the delete button to
                // 0.2 opacity.
                renameGenreMenuItem.IsEnabled = false;
                deleteGenreMenuItem.IsEnabled = false;
                btnDeleteGenre.IsEnabled = false;
                btnDeleteGenre.Opacity = 0.2;
            }
            else
            {
                renameGenreMenuItem.IsEnabled = true;
                deleteGenreMenuItem.IsEnabled = true;
                btnDeleteGenre.IsEnabled = true;
                btnDeleteGenre.Opacity = 1;
            }

            // Finally open the menu
            genreListContext.IsOpen = true;
        }

        private void genreList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click means rename; that handler does nothing without a selection.
            renameGenreMenuItem_Click(null, null);
        }

        private void genreList_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                if (genreList.SelectedIndex >= 0)
                {
                    // Delete goes through the same menu path and so hits the song check before
                    // removal.
                    deleteGenreMenuItem_Click(null, null);
                }
            }
        }

        private void genreList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Opacity mirrors the enabled state, 1.0 or 0.2, matching the right-click handler.
            btnDeleteGenre.IsEnabled = genreList.SelectedIndex >= 0;
            btnDeleteGenre.Opacity = btnDeleteGenre.IsEnabled ? 1.0 : 0.2;
        }
    }
}
