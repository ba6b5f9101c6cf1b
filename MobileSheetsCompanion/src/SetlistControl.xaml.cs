/*
 * Shows the library's songs in a searchable, sortable list beside the setlists, with the selected
 * setlist's songs in a third list that can be edited and reordered. Initialize must run first to
 * supply the data manager, owner window and connection handler, and UserControl_Loaded binds the
 * setlist song list and wires its drag-reorder manager. Most edits touch three places in turn: the
 * bound observable collections, the Setlist's Songs list, and the database through SendSQLCommand
 * or UpdateSetlist, followed by TransferDatabase to push the changes. Each song's IsSetColored
 * flag marks membership in the selected setlist and is reset whenever the selection changes or
 * songs leave it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using LibraryStorage;
using System.Xml.Schema;
using Utility;
using System.Windows.Threading;
using Utility.ServiceProviders.UI;

namespace MobileSheetsCompanion {
    /// <summary>
    /// Interaction logic for SetlistControl.xaml
    /// </summary>
    public partial class SetlistControl : UserControl {
        /// <summary>
        /// Data manager for the library; null until Initialize runs, which CopyList checks before
        /// touching it.
        /// </summary>
        private LibraryDataManager _ldm;
        /// <summary>
        /// Header of the last sorted column, used to toggle the direction on a repeat click and to
        /// strip its arrow template when another header is clicked.
        /// </summary>
        private GridViewColumnHeader _lastHeaderClicked;
        /// <summary>
        /// Direction of the last sort, reapplied by AddNewSong together with _lastSortColumn.
        /// </summary>
        private ListSortDirection _lastDirection = ListSortDirection.Descending;
        /// <summary>
        /// Setlists shown in setlistList, copied from _ldm.Setlists in Initialize;
        /// deleteMenuItem_Click removes the same index from both, so the two must stay in the same
        /// order.
        /// </summary>
        private ObservableCollection<Setlist> _setlists = new ObservableCollection<Setlist>();
        /// <summary>
        /// Songs shown in librarySongList, rebuilt by CopyList and FilterList; sorting acts on its
        /// default collection view, not on this collection's order.
        /// </summary>
        private ObservableCollection<Song> _displayList = new ObservableCollection<Song>();
        /// <summary>
        /// Songs of the current setlist bound to setlistSongsList; deletes and reorders use one
        /// index for this and _curSetlist.Songs, so the two must stay index-aligned.
        /// </summary>
        private ObservableCollection<Song> _setlistSongs = new ObservableCollection<Song>();
        /// <summary>
        /// Column the search text is matched against, set by casting the combo's selected index.
        /// </summary>
        private FilterColumn _filter;
        /// <summary>
        /// Currently selected setlist, or null; most setlist actions return early or are disabled
        /// when it is null.
        /// </summary>
        private Setlist _curSetlist;
        /// <summary>
        /// Pointer position at the last left press, in the same GetPosition(null) coordinates
        /// MouseMove compares against.
        /// </summary>
        private Point _startMousePos = new Point();
        /// <summary>
        /// Property name of the last sort; the "Album/Book" header is stored as "Book".
        /// </summary>
        private String _lastSortColumn = "Title";
        /// <summary>
        /// First song of the last external drop onto setlistSongsList; while set, further drops are
        /// ignored until DragEnter clears it.
        /// </summary>
        private Song _lastDraggedSong;
        /// <summary>
        /// Row under the last left press; MouseMove starts a drag only when this is set.
        /// </summary>
        private MyListViewItem _startDragItem;
        /// <summary>
        /// Handles drag reordering inside setlistSongsList and reports moves through ProcessDrop.
        /// </summary>
        private ListViewDragDropManager<Song> _dropMgr;

        /// <summary>
        /// Values match the search combo entries by position, because
        /// searchByCombo_SelectionChanged casts the selected index straight to this type; All
        /// checks every column.
        /// </summary>
        private enum FilterColumn {
            All,
            Title,
            Artist,
            Album,
            Genre,
            Key,
            Difficulty,
            Custom
        }

        /// <summary>
        /// Window used as owner of the dialogs and progress windows opened here.
        /// </summary>
        private MainWindow _owner;
        /// <summary>
        /// Pushes the changed database over the connection after each edit.
        /// </summary>
        private ConnectionHandler _connHandler;

        /// <summary>
        /// Only builds the XAML tree; Initialize must be called before the lists have any data.
        /// </summary>
        public SetlistControl() {
            InitializeComponent();
        }

        /// <summary>
        /// CopyList runs while _curSetlist is still null, so every song starts with IsSetColored
        /// false; setlists are copied into _setlists rather than bound to _ldm.Setlists directly.
        /// </summary>
        public void Initialize(LibraryDataManager ldm, MainWindow owner, ConnectionHandler handler) {
            _ldm = ldm;
            CopyList();
            librarySongList.ItemsSource = _displayList;

            foreach (Setlist setlist in _ldm.Setlists) {
                _setlists.Add(setlist);
            }
            setlistList.ItemsSource = _setlists;

            _owner = owner;
            _connHandler = handler;
        }

        /// <summary>
        /// The whole library is loaded into the display list; only the songs of the selected
        /// setlist keep their in-set mark.
        /// </summary>
        private void CopyList() {
            // Search events can arrive before Initialize, and this guard makes them do nothing.
            if (_ldm == null)
                return;

            _displayList.Clear();
            foreach (Song song in _ldm.Songs) {
                _displayList.Add(song);
                song.IsSetColored = _curSetlist != null && _curSetlist.Songs.Contains(song);
            }
        }

        /// <summary>
        /// Handles header clicks that bubble up from the list; the padding header beyond the last
        /// column is ignored. A new header always starts ascending and a repeat click toggles, e.g.
        /// Title gives ascending, Title again descending, then Artist ascending.
        /// </summary>
        private void librarySongList_Click(object sender, RoutedEventArgs e) {
            GridViewColumnHeader column = (e.OriginalSource as GridViewColumnHeader);
            if (column != null && column.Role != GridViewColumnHeaderRole.Padding) {
                ListSortDirection direction;

                if (column != _lastHeaderClicked) {
                    direction = ListSortDirection.Ascending;
                }
                else {
                    if (_lastDirection == ListSortDirection.Descending) {
                        direction = ListSortDirection.Ascending;
                    }
                    else {
                        direction = ListSortDirection.Descending;
                    }
                }

                // The header text is used as the sort property name, so headers must match Song
                // property names; "Album/Book" is the one header renamed, to Book.
                String header = column.Column.Header as string;
                if (header.Equals("Album/Book"))
                    header = "Book";

                Sort(header, direction);
                _lastSortColumn = header;

                if (direction == ListSortDirection.Ascending) {
                    column.Column.HeaderTemplate = Resources["HeaderTemplateArrowUp"] as DataTemplate;
                }
                else {
                    column.Column.HeaderTemplate = Resources["HeaderTemplateArrowDown"] as DataTemplate;
                }

                // Only the previous header's arrow is removed, so only one column shows an arrow
                // at a time.
                if (_lastHeaderClicked != null && _lastHeaderClicked != column) {
                    _lastHeaderClicked.Column.HeaderTemplate = null;
                }
                _lastHeaderClicked = column;
                _lastDirection = direction;
            }
        }

        /// <summary>
        /// Clearing first leaves a single sort key; the sort lives on the shared default view, so
        /// it stays in force when _displayList is later cleared and refilled.
        /// </summary>
        private void Sort(string sortBy, ListSortDirection direction) {
            ICollectionView dataView = CollectionViewSource.GetDefaultView(librarySongList.ItemsSource);
            dataView.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(sortBy, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();
        }

        /// <summary>
        /// Rebuilds _displayList from _ldm.Songs: an empty search restores the full list with marks
        /// through CopyList, otherwise a case-insensitive substring match is tried column by
        /// column, and continue adds a song at most once. With "rock" and All, a song titled
        /// "Rocket" with genre "Rock" is added at the Title check. An exception stops the rebuild,
        /// leaving the songs added so far.
        /// </summary>
        private void FilterList() {
            try {
                if (searchText.Text.Length == 0)
                    CopyList();
                else {
                    // Lowering both the search text and each field makes the match
                    // case-insensitive.
                    string search = searchText.Text.ToLower();
                    _displayList.Clear();
                    foreach (Song song in _ldm.Songs) {
                        if (_filter == FilterColumn.All || _filter == FilterColumn.Title) {
                            if (song.Title.ToLower().Contains(search)) {
                                _displayList.Add(song);
                                continue;
                            }
                        }
                        if (_filter == FilterColumn.All || _filter == FilterColumn.Artist) {
                            if (song.Artist.ToLower().Contains(search)) {
                                _displayList.Add(song);
                                continue;
                            }
                        }
                        if (_filter == FilterColumn.All || _filter == FilterColumn.Album) {
                            if (song.Book.ToLower().Contains(search)) {
                                _displayList.Add(song);
                                continue;
                            }
                        }
                        if (_filter == FilterColumn.All || _filter == FilterColumn.Genre) {
                            if (song.Genre.ToLower().Contains(search)) {
                                _displayList.Add(song);
                                continue;
                            }
                        }
                        if (_filter == FilterColumn.All || _filter == FilterColumn.Key) {
                            if (song.KeyText.ToLower().Contains(search)) {
                                _displayList.Add(song);
                                continue;
                            }
                        }
                        if (_filter == FilterColumn.All || _filter == FilterColumn.Difficulty) {
                            // Difficulty is matched through its text form.
                            if (song.Difficulty.ToString().ToLower().Contains(search)) {
                                _displayList.Add(song);
                                continue;
                            }
                        }
                        if (_filter == FilterColumn.All || _filter == FilterColumn.Custom) {
                            // Custom is the only field checked for null before matching.
                            if (song.Custom != null && song.Custom.ToLower().Contains(search)) {
                                _displayList.Add(song);
                            }
                        }
                    }
                }
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Only a true dialog result proceeds. The songs of the old setlist lose their marks before
        /// switching; setting SelectedItem then raises setlistList_SelectionChanged, which empties
        /// _setlistSongs and selects the new setlist again.
        /// </summary>
        private void newSetlistMenuItem_Click(object sender, RoutedEventArgs e) {
            SetlistNameDialog dialog = new SetlistNameDialog();
            dialog.Owner = _owner;
            bool? ok = dialog.ShowDialog();
            if (ok != null && ok.HasValue && ok.Value) {
                Setlist newSetlist = new Setlist(dialog.SetlistName);
                newSetlist = _ldm.AddSetlist(dialog.SetlistName);
                _setlists.Add(newSetlist);
                foreach (Song song in _setlistSongs) {
                    song.IsSetColored = false;
                }
                SelectSetlist(newSetlist);
                setlistList.SelectedItem = newSetlist;
            }
        }

        private void renameMenuItem_Click(object sender, RoutedEventArgs e) {
            // The dialog starts with the current name, and the in-memory name is changed before
            // the parameterized UPDATE is sent.
            SetlistNameDialog dialog = new SetlistNameDialog(_curSetlist.Name);
            dialog.Owner = _owner;
            bool? ok = dialog.ShowDialog();
            if (ok != null && ok.HasValue && ok.Value) {
                _curSetlist.Name = dialog.SetlistName;
                _ldm.SendSQLCommand("UPDATE Setlists SET Name = @setlist WHERE Id = @id", new String[] { "@setlist", "@id" }, new object[] { _curSetlist.Name, _curSetlist.Id });
                _connHandler.TransferDatabase(new TaskProgress("Transferring setlist changes", 1, _owner, true));
            }
        }

        private void deleteMenuItem_Click(object sender, RoutedEventArgs e) {
            // Also reached from the Delete key. Marks are cleared first, the setlist's SetlistSong
            // rows are deleted before its Setlists row, and the setlist is removed from both
            // collections at the index found in _setlists.
            if (MessageBox.Show("Are you sure you want to delete setlist: " + _curSetlist.Name + "?", "Confirm Deletion", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK) {
                foreach (Song song in _curSetlist.Songs) {
                    song.IsSetColored = false;
                }
                _ldm.SendSQLCommand("DELETE FROM SetlistSong WHERE SetlistId = @id", new String[] { "@id" }, new object[] { _curSetlist.Id });
                _ldm.SendSQLCommand("DELETE FROM Setlists WHERE Id = @id", new String[] { "@id" }, new object[] { _curSetlist.Id });
                int i = _setlists.IndexOf(_curSetlist);
                _setlists.Remove(_curSetlist);
                _ldm.Setlists.RemoveAt(i);
                _connHandler.TransferDatabase(new TaskProgress("Transferring setlist changes", 1, _owner, true));
            }
        }

        private void editSongMenuItem_Click(object sender, RoutedEventArgs e) {
            // Walks the rows from the end; ContainerFromIndex gives null for rows without a
            // generated container, so those are skipped. A separate non-modal window opens for
            // each selected row whose dialog reports IsValid.
            for (int i = setlistSongsList.Items.Count - 1; i >= 0; i--) {
                ListViewItem item = (ListViewItem)setlistSongsList.ItemContainerGenerator.ContainerFromIndex(i);
                if (item != null && item.IsSelected) {
                    ManageSongWindow dialog = new ManageSongWindow(_ldm, (Song)item.Content, null, _connHandler, _owner, _owner.MetaPreferences, false);
                    dialog.Owner = _owner;
                    if (dialog.IsValid) {
                        dialog.Show();
                    }
                }
            }
        }

        private void deleteSongMenuItem_Click(object sender, RoutedEventArgs e) {
            // The prompt reads "the selected 3 songs?" for three rows and "the selected  song?"
            // for one. Rows are visited from the end, so RemoveAt(i) never shifts a row still to
            // be visited: with rows 1 and 3 selected, 3 goes first and 1 still names the same
            // song.
            if (MessageBox.Show("Are you sure you want to delete the selected " + (setlistSongsList.SelectedItems.Count > 1 ? setlistSongsList.SelectedItems.Count + " songs?" : " song?"), "Confirm Deletion", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK) {
                for (int i = setlistSongsList.Items.Count - 1; i >= 0; i--) {
                    ListViewItem item = (ListViewItem)setlistSongsList.ItemContainerGenerator.ContainerFromIndex(i);
                    if (item != null && item.IsSelected) {
                        try {
                            Song song = (Song)item.Content;
                            // Only the row at this position is deleted (rows are kept in Id
                            // order), so a song listed more than once keeps its other copies.
                            _ldm.SendSQLCommand("DELETE FROM SetlistSong WHERE Id = (SELECT Id FROM SetlistSong WHERE SetlistId = @setlistId ORDER BY Id LIMIT 1 OFFSET @index)", new String[] { "@setlistId", "@index" }, new object[] { _curSetlist.Id, i });
                            _curSetlist.Songs.RemoveAt(i);
                            // A song stays marked if another copy of it remains in the setlist.
                            if (!_curSetlist.Songs.Contains(song))
                                song.IsSetColored = false;
                        }
                        catch (Exception) { }
                        // The displayed list loses the row even when the database or Songs removal
                        // threw.
                        _setlistSongs.RemoveAt(i);
                        tbSongCount.Text = "# of Songs: " + _setlistSongs.Count.ToString();
                    }
                }
                // Changes are pushed once, after all selected rows are handled.
                _connHandler.TransferDatabase(new TaskProgress("Transferring setlist changes", 1, _owner, true));
            }
        }

        private void clearSongsMenuItem_Click(object sender, RoutedEventArgs e) {
            if (_curSetlist == null)
                return;

            if (MessageBox.Show("Are you sure you want to clear all songs from the setlist?", "Confirm Clear", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK) {
                // Marks are cleared before Songs is emptied, since this loop reads it.
                foreach (Song song in _curSetlist.Songs) {
                    song.IsSetColored = false;
                }
                _curSetlist.Songs.Clear();
                _setlistSongs.Clear();

                tbSongCount.Text = "# of Songs: " + _setlistSongs.Count.ToString();
                // The in-memory lists are emptied before the database rows are deleted.
                _ldm.SendSQLCommand("DELETE FROM SetlistSong WHERE SetlistId = @setlistId", new String[] { "@setlistId" }, new object[] { _curSetlist.Id });
                _connHandler.TransferDatabase(new TaskProgress("Transferring setlist changes", 1, _owner, true));
            }
        }

        /// <summary>
        /// Empties the three bound lists; the count label keeps its caption with no number.
        /// </summary>
        public void OnDisconnect() {
            _setlists.Clear();
            _displayList.Clear();
            _setlistSongs.Clear();
            tbSongCount.Text = "# of Songs: ";
        }

        /// <summary>
        /// Inserts one SetlistSong row and pushes the database, but leaves the in-memory lists
        /// alone: callers add to _curSetlist.Songs and _setlistSongs when it returns true. The song
        /// is marked before the insert and returns false with no setlist or after a failed insert.
        /// Each call transfers once, so dropping three songs transfers three times.
        /// </summary>
        protected bool AddSongToSetlist(Song song) {
            if (_curSetlist == null) {
                return false;
            }

            song.IsSetColored = true;
            if (!_ldm.SendSQLCommand("INSERT INTO SetlistSong (SetlistId,SongId) VALUES (@setlistId,@songId)", new String[] { "@setlistId", "@songId" }, new object[] { _curSetlist.Id, song.Id })) {
                MessageBox.Show("Error adding song \"" + song.Title + "\" to setlist", "Error Adding Song", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            _connHandler.TransferDatabase(new TaskProgress("Transferring setlist changes", 1, _owner, true));
            return true;
        }

        private void setlistList_DragEnter(object sender, DragEventArgs e) {
            // Data from DoDragDrop with a Song array is stored under the array's full type name,
            // which is the format checked here.
            if (_curSetlist != null && e.Data.GetDataPresent("LibraryStorage.Song[]")) {
                e.Effects = DragDropEffects.Copy;
            }
            else {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Dropped songs go to the end of _curSetlist, and each is added to the in-memory lists
        /// only if its database insert succeeded.
        /// </summary>
        private void setlistList_Drop(object sender, DragEventArgs e) {
            if (_curSetlist == null || setlistList.SelectedItem == null || !e.Data.GetDataPresent("LibraryStorage.Song[]"))
                return;

            Song[] songs = (Song[])e.Data.GetData("LibraryStorage.Song[]");
            foreach (Song song in songs) {
                if (AddSongToSetlist(song)) {
                    _curSetlist.Songs.Add(song);
                    _setlistSongs.Add(song);
                    tbSongCount.Text = "# of Songs: " + _setlistSongs.Count.ToString();
                }
            }
        }

        private void setlistList_DragOver(object sender, DragEventArgs e) {
            HitTestResult hitTestResults = VisualTreeHelper.HitTest(setlistList, e.GetPosition(setlistList));
            DependencyObject parent = hitTestResults.VisualHit;
            while (parent != null) {
                if (parent is ListBoxItem) {
                    break;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
        }

        private void searchByCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            try {
                // The selected index is cast directly to FilterColumn, then the list is refiltered
                // with the new column.
                _filter = (FilterColumn)searchByCombo.SelectedIndex;
                FilterList();
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// The previous setlist's songs are unmarked before the list is emptied; a null selection
        /// leaves no current setlist and a count label with no number.
        /// </summary>
        private void setlistList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            foreach (Song song in _setlistSongs) {
                song.IsSetColored = false;
            }
            _setlistSongs.Clear();
            if (setlistList.SelectedItem == null) {
                _curSetlist = null;
                tbSongCount.Text = "# of Songs: ";
                return;
            }
            Setlist setlist = (Setlist)setlistList.SelectedItem;

            SelectSetlist(setlist);
        }

        /// <summary>
        /// Appends in setlist order without clearing, so _setlistSongs must already be empty;
        /// setlistList_SelectionChanged empties it before calling here.
        /// </summary>
        private void SelectSetlist(Setlist setlist) {
            _curSetlist = setlist;
            foreach (Song song in setlist.Songs) {
                _setlistSongs.Add(song);
                song.IsSetColored = true;
            }
            tbSongCount.Text = "# of Songs: " + _setlistSongs.Count.ToString();
        }

        private void setlistSongsList_MouseRightButtonUp(object sender, MouseButtonEventArgs e) {
            // Walks from the hit element up the visual tree to the enclosing row; Delete is
            // enabled only when the click landed on a row, while the menu opens either way.
            HitTestResult hitTestResults = VisualTreeHelper.HitTest(setlistSongsList, e.GetPosition(setlistSongsList));

            DependencyObject parent = hitTestResults.VisualHit;
            while (parent != null) {
                if (parent is ListViewItem) {
                    break;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            deleteSongMenuItem.IsEnabled = parent != null;
            setlistSongsContext.IsOpen = true;
        }

        private void setlistList_MouseRightButtonUp(object sender, MouseButtonEventArgs e) {
            // Rename, copy and delete are enabled only when the right-click landed on a setlist
            // row.
            HitTestResult hitTestResults = VisualTreeHelper.HitTest(setlistList, e.GetPosition(setlistList));

            DependencyObject parent = hitTestResults.VisualHit;
            while (parent != null) {
                if (parent is ListBoxItem) {
                    break;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            renameMenuItem.IsEnabled = (parent != null);
            copySetlistMenuItem.IsEnabled = (parent != null);
            deleteMenuItem.IsEnabled = (parent != null);
            setlistListContext.IsOpen = true;
        }

        private void addToPLMenuItem_Click(object sender, RoutedEventArgs e) {
            // Only the first selected song is added, using the same path as a double click.
            Song song = (Song)librarySongList.SelectedItem;

            if (AddSongToSetlist(song)) {
                _curSetlist.Songs.Add(song);
                _setlistSongs.Add(song);
                tbSongCount.Text = "# of Songs: " + _setlistSongs.Count.ToString();
            }
        }

        private void editSongMenuItem2_Click(object sender, RoutedEventArgs e) {
            Song song = (Song)librarySongList.SelectedItem;
            ManageSongWindow dialog = new ManageSongWindow(_ldm, song, null, _connHandler, _owner, _owner.MetaPreferences, false);
            dialog.Owner = _owner;
            if (dialog.IsValid) {
                dialog.Show();
            }
        }

        private void librarySongList_MouseRightButtonUp(object sender, MouseButtonEventArgs e) {
            HitTestResult hitTestResults = VisualTreeHelper.HitTest(librarySongList, e.GetPosition(librarySongList));

            DependencyObject parent = hitTestResults.VisualHit;
            while (parent != null) {
                if (parent is ListViewItem) {
                    break;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            // Adding needs both a song row under the pointer and a selected setlist.
            addToPLMenuItem.IsEnabled = (parent != null && setlistList.SelectedItem != null);
            librarySongListContext.IsOpen = true;
        }

        private void librarySongList_MouseMove(object sender, MouseEventArgs e) {
            // A drag can start only after a left press on a row recorded in _startDragItem.
            if (_startDragItem == null) {
                return;
            }
            Point curPos = e.GetPosition(null);

            Vector diff = _startMousePos - curPos;

            // test for the minimum displacement for the drag operation
            if (e.LeftButton == MouseButtonState.Pressed &&
                (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)) {
                // Every selected song is copied in selection order into an array whose type name
                // becomes the drag format the drop handlers check. If the system minimum were 4
                // px, a 5 px move in either direction with the button held would start the drag.
                Song[] songs = new Song[librarySongList.SelectedItems.Count];
                for (int i = 0; i < librarySongList.SelectedItems.Count; i++) {
                    songs[i] = (Song)librarySongList.SelectedItems[i];
                }
                DragDrop.DoDragDrop(librarySongList, songs, DragDropEffects.Copy);
            }
        }

        /// <summary>
        /// The drag origin is recorded whenever the press lands on a row. A row that is not already
        /// selected becomes selected, and the earlier selection is cleared unless Shift is held; a
        /// press on a selected row keeps the selection, so every selected song can be dragged.
        /// </summary>
        private void librarySongList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            _startDragItem = null;
            _startMousePos = e.GetPosition(null);
            HitTestResult hitTestResults = VisualTreeHelper.HitTest(librarySongList, e.GetPosition(librarySongList));

            DependencyObject parent = hitTestResults.VisualHit;
            while (parent != null) {
                if (parent is ListViewItem) {
                    break;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            if (parent != null) {
                // The hit row is cast to MyListViewItem, so the list must generate rows of that
                // type. Selecting in the preview handler means the row is already selected when
                // MouseMove builds the dragged array.
                _startDragItem = (MyListViewItem)parent;
                if (!((MyListViewItem)parent).IsSelected) {
                    if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift)) {
                        librarySongList.SelectedItems.Clear();
                    }
                    ((MyListViewItem)parent).IsSelected = true;
                }
            }
        }

        /// <summary>
        /// The new song is appended and the last sort reapplied so it appears in sorted position;
        /// it is not added to any setlist.
        /// </summary>
        public void AddNewSong(Song song) {
            _displayList.Add(song);
            Sort(_lastSortColumn, _lastDirection);
        }

        /// <summary>
        /// Remove returns true while a copy is found, so the loops drop every copy from both lists;
        /// _curSetlist.Songs and the database are not touched.
        /// </summary>
        public void RemoveSong(Song song) {
            while (_displayList.Remove(song)) ;
            while (_setlistSongs.Remove(song)) ;
            song.IsSetColored = false;
        }

        private void setlistSongsList_KeyUp(object sender, KeyEventArgs e) {
            // The handlers are called with null sender and args, which they do not read.
            if (e.Key == Key.Delete && setlistSongsList.SelectedIndex >= 0) {
                deleteSongMenuItem_Click(null, null);
            }
        }

        private void setlistList_KeyUp(object sender, KeyEventArgs e) {
            if (e.Key == Key.Delete && setlistList.SelectedIndex >= 0) {
                deleteMenuItem_Click(null, null);
            }
        }

        /// <summary>
        /// Adds the double-clicked song to the end of the current setlist; any exception is
        /// swallowed.
        /// </summary>
        private void librarySongList_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            if (_curSetlist == null) {
                return;
            }
            try {
                HitTestResult hitTestResults = VisualTreeHelper.HitTest(librarySongList, e.GetPosition(librarySongList));

                DependencyObject parent = hitTestResults.VisualHit;
                while (parent != null) {
                    if (parent is ListViewItem) {
                        break;
                    }
                    parent = VisualTreeHelper.GetParent(parent);
                }
                if (parent != null) {
                    Song song = (Song)((ListViewItem)parent).Content;
                    if (song != null && AddSongToSetlist(song)) {
                        _curSetlist.Songs.Add(song);
                        _setlistSongs.Add(song);
                        tbSongCount.Text = "# of Songs: " + _setlistSongs.Count.ToString();
                    }
                }
            }
            catch (Exception) { }
        }

        private void searchText_TextChanged(object sender, TextChangedEventArgs e) {
            // Every change to the search text rebuilds the displayed list.
            FilterList();
        }

        /// <summary>
        /// Binding and wiring happen on Loaded, so drag reordering is unavailable until the control
        /// is in the visual tree.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            setlistSongsList.ItemsSource = _setlistSongs;
            _dropMgr = new ListViewDragDropManager<Song>(setlistSongsList, true);
            _dropMgr.ShowDragAdorner = true;
            _dropMgr.DragAdornerOpacity = 0.4;
            _dropMgr.ProcessDrop += _dropMgr_ProcessDrop;
            setlistSongsList.DragEnter += setlistSongsList_DragEnter;
            setlistSongsList.Drop += setlistSongsList_Drop;
            setlistSongsList.DragOver += setlistSongsList_DragOver;
        }

        void setlistSongsList_DragOver(object sender, DragEventArgs e) {
            e.Effects = DragDropEffects.Copy;
        }

        /// <summary>
        /// Millisecond time of the last accepted reorder; _lastTime2 below does the same for
        /// external drops.
        /// </summary>
        private long _lastTime;
        private long _lastTime2;
        /// <summary>
        /// Reorders within 1000 ms of the last accepted one are ignored. The item moves in both
        /// lists by removing at OldIndex and inserting at NewIndex, and the same steps reversed
        /// undo it if UpdateSetlist fails. With [A,B,C], 0 to 2 gives [B,C,A], and the undo
        /// restores [A,B,C].
        /// </summary>
        void _dropMgr_ProcessDrop(object sender, ProcessDropEventArgs<Song> e) {
            // Ticks divided by ticks per millisecond gives the current time in milliseconds.
            long curTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            if (curTime - _lastTime < 1000) //1 second
                return;
            _lastTime = curTime;

            _setlistSongs.RemoveAt(e.OldIndex);
            _setlistSongs.Insert(e.NewIndex, e.DataItem);
            _curSetlist.Songs.RemoveAt(e.OldIndex);
            _curSetlist.Songs.Insert(e.NewIndex, e.DataItem);

            if (!_ldm.UpdateSetlist(_curSetlist)) {
                _setlistSongs.RemoveAt(e.NewIndex);
                _setlistSongs.Insert(e.OldIndex, e.DataItem);
                _curSetlist.Songs.RemoveAt(e.NewIndex);
                _curSetlist.Songs.Insert(e.OldIndex, e.DataItem);
            }
            else {
                _connHandler.TransferDatabase(new TaskProgress("Transferring setlist changes", 1, _owner, true));
                setlistList.ItemsSource = _setlists;
            }

            e.Effects = DragDropEffects.Copy;
        }

        void setlistSongsList_DragEnter(object sender, DragEventArgs e) {
            // Each new drag entry clears the marker so one drop can be processed again.
            _lastDraggedSong = null;
            if (_curSetlist != null && e.Data.GetDataPresent("LibraryStorage.Song[]")) {
                e.Effects = DragDropEffects.Copy;
            }
            else {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Updates only the displayed list when obj is the current setlist instance; obj.Songs and
        /// the database are left untouched.
        /// </summary>
        public void AddSong(Setlist obj, Song song) {
            if (_curSetlist == obj) {
                _setlistSongs.Add(song);
                tbSongCount.Text = "# of Songs: " + _setlistSongs.Count.ToString();
            }
        }

        /// <summary>
        /// Drops within 1000 ms of the last one are ignored, and so are drops while the reorder
        /// manager's own drag is running or after a drop since the last DragEnter. Songs dropped
        /// outside any row are appended one by one through AddSongToSetlist; songs dropped on a row
        /// are inserted before it and saved with a single UpdateSetlist.
        /// </summary>
        void setlistSongsList_Drop(object sender, DragEventArgs e) {
            long curTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
            if (curTime - _lastTime2 < 1000) //1 second
                return;
            _lastTime2 = curTime;

            if (_curSetlist != null && e.Data.GetDataPresent("LibraryStorage.Song[]")) {
                if (_dropMgr.IsDragInProgress)
                    return;
                if (_lastDraggedSong != null)
                    return;

                Song[] songs = (Song[])e.Data.GetData("LibraryStorage.Song[]");
                if (songs.Length > 0)
                    _lastDraggedSong = songs[0];

                HitTestResult hitTestResults = VisualTreeHelper.HitTest(setlistSongsList, e.GetPosition(setlistSongsList));

                // With no hit result, every dropped song is appended to the end.
                if (hitTestResults == null) {
                    foreach (Song song in songs) {
                        AddSongToSetlist(song);
                        _setlistSongs.Add(song);
                        _curSetlist.Songs.Add(song);
                    }
                    tbSongCount.Text = "# of Songs: " + _setlistSongs.Count.ToString();
                    _connHandler.TransferDatabase(new TaskProgress("Transferring setlist changes", 1, _owner, true));
                    setlistList.ItemsSource = _setlists;
                    return;
                }
                DependencyObject parent = hitTestResults.VisualHit;
                while (parent != null) {
                    if (parent is ListViewItem) {
                        break;
                    }
                    parent = VisualTreeHelper.GetParent(parent);
                }

                if (parent != null) {
                    try {
                        // IndexOf finds the first copy of the target song, so with duplicates the
                        // songs go before that first copy.
                        int index = _setlistSongs.IndexOf((Song)((ListViewItem)parent).Content);
                        foreach (Song song in songs) {
                            // The index is bumped after each song so the drop keeps its order:
                            // dropping X,Y on B in [A,B,C] gives [A,X,Y,B,C].
                            _setlistSongs.Insert(index, song);
                            _curSetlist.Songs.Insert(index++, song);
                        }
                        if (_ldm.UpdateSetlist(_curSetlist)) {
                            _connHandler.TransferDatabase(new TaskProgress("Transferring setlist changes", 1, _owner, true));
                            setlistList.ItemsSource = _setlists;
                        }
                        else {
                            MessageBox.Show("Error encountered while adding songs to setlist");
                        }
                        tbSongCount.Text = "# of Songs: " + _setlistSongs.Count.ToString();
                    }
                    catch (Exception) {
                    }
                }
                else {
                    // A drop that hit no row appends the songs just like a drop outside the list.
                    foreach (Song song in songs) {
                        AddSongToSetlist(song);
                        _setlistSongs.Add(song);
                        _curSetlist.Songs.Add(song);
                    }
                    tbSongCount.Text = "# of Songs: " + _setlistSongs.Count.ToString();
                    _connHandler.TransferDatabase(new TaskProgress("Transferring setlist changes", 1, _owner, true));
                    setlistList.ItemsSource = _setlists;
                }
            }
        }

        private void copySetlistMenuItem_Click(object sender, RoutedEventArgs e) {
            // Copies the current setlist under a new name, inserting one SetlistSong row per song
            // in order and adding each to the new setlist's Songs after its insert succeeds. On
            // the first failed insert the message is shown and the method returns without
            // transferring, leaving the songs copied so far; the copy is listed but not selected.
            if (_curSetlist == null)
                return;

            SetlistNameDialog dialog = new SetlistNameDialog("Copy of " + _curSetlist.Name);
            dialog.Owner = _owner;
            bool? ok = dialog.ShowDialog();
            if (ok != null && ok.HasValue && ok.Value) {
                Setlist newSetlist = new Setlist(dialog.SetlistName);
                newSetlist = _ldm.AddSetlist(dialog.SetlistName);
                _setlists.Add(newSetlist);
                foreach (Song song in _curSetlist.Songs) {
                    if (!_ldm.SendSQLCommand("INSERT INTO SetlistSong (SetlistId,SongId) VALUES (@setlistId,@songId)", new String[] { "@setlistId", "@songId" }, new object[] { newSetlist.Id, song.Id })) {
                        MessageBox.Show("Error copying setlist. Songs may be missing.", "Error Copying Setlist", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }
                    newSetlist.Songs.Add(song);
                }
                _connHandler.TransferDatabase(new TaskProgress("Transferring setlist changes", 1, _owner, true));
            }
        }
    }
}
