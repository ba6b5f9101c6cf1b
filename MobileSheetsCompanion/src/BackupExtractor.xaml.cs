/*
 * Opens a backup file and copies its embedded database to a temporary file. It then loads the
 * library from that copy and records where each song's media starts in the backup, so songs can be
 * extracted later. Window_Loaded parses the header and walks the song records, filling _offsets in
 * the same order as _ldm.Songs. The list view shows _displayList, which CopyList and FilterList
 * rebuild from _ldm.Songs when the source type, search column or search text changes. Extraction
 * hands the open file stream, the chosen songs and their offsets to ExtractProgress. Closing the
 * window closes the stream and the database and deletes the temporary copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.IO;
using Ookii.Dialogs.Wpf;
using LibraryStorage;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for BackupExtractor.xaml
    /// </summary>
    public partial class BackupExtractor : Window
    {
        /// <summary>
        /// The order must match the entries of searchByCombo, because its selected index is cast
        /// straight to this enum.
        /// </summary>
        enum FilterColumn
        {
            All,
            Title,
            Artist,
            Album,
            Genre
        }

        private LibraryDataManager _ldm;
        private FileStream _fs;
        private string _outputDir = "";
        /// <summary>
        /// Holds the file position of each song's first media length field. It is indexed like
        /// _ldm.Songs, not like the displayed list, and entries for songs whose record was not
        /// reached stay 0.
        /// </summary>
        private List<int> _offsets = new List<int>();
        /// <summary>
        /// Meaningful only while _showAll is false. The "All" case also resets it to SheetMusic.
        /// </summary>
        private Song.SourceType _source;
        private bool _showAll = true;
        /// <summary>
        /// Remembered so that a second click on the same header flips the direction, and so the
        /// arrow can be removed from the previously sorted header.
        /// </summary>
        private GridViewColumnHeader _lastHeaderClicked;
        private string _lastSortColumn = "Name";
        private ListSortDirection _lastDirection = ListSortDirection.Descending;
        private string _dbFile = "";
        /// <summary>
        /// Bound as the list view's ItemsSource. It is rebuilt in place, so the binding and its
        /// sorted view stay attached to the same collection.
        /// </summary>
        private ObservableCollection<Song> _displayList = new ObservableCollection<Song>();
        private FilterColumn _filter;
        private string _backupFile;

        public class MyListView : ListView
        {
            /// <Summary>
            /// Override of GetContainerForItemOverride function
            /// </Summary>
            /// <Returns>MyListViewItem Class</Returns>
            protected override DependencyObject GetContainerForItemOverride()
            {
                return new MyListViewItem();
            }
        }

        public class MyListViewItem : ListViewItem
        {
            /// <Summary>
            /// Override the mouse enter event to do nothing. This is done to stop hovering
            /// when multiple items have been selected
            /// </Summary>
            protected override void OnMouseEnter(MouseEventArgs e)
            {
            }
            /// <Summary>
            /// Override the mouse left button down event to do nothing. This is done to stop selecting multiple
            /// items without using CTRL or Shift key when multiple items have been selected
            /// </Summary>
            protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
            {
            }

            /// <Summary>
            /// Override the mouse left button up event to select the item on release
            /// </Summary>
            protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
            {
                base.OnMouseLeftButtonDown(e);
            }
        }

        public BackupExtractor()
        {
            InitializeComponent();
        }

        public BackupExtractor(string backupFile)
        {
            InitializeComponent();
            _backupFile = backupFile;
        }

        /// <summary>
        /// Rebuilds the display list from the whole library. A song is kept when all sources are
        /// shown or when its source equals _source, and the list stays empty before a library is
        /// loaded.
        /// </summary>
        void CopyList()
        {
            _displayList.Clear();
            if (_ldm != null)
            {
                foreach (Song s in _ldm.Songs)
                {
                    if (_showAll || s.Source == _source)
                    {
                        _displayList.Add(s);
                    }
                }
            }
        }

        /// <summary>
        /// Reads four bytes at the stream's current position, so callers keep _fs.Position in step
        /// with their own pos. The bytes are reversed because the file stores them most significant
        /// first, while BitConverter reads in the host's order, which is little-endian on usual
        /// Windows machines.
        /// </summary>
        int ReadInt(int pos)
        {
            byte[] data = new byte[4];
            _fs.Read(data, 0, 4);
            Array.Reverse(data);
            return BitConverter.ToInt32(data, 0);
        }

        /// <summary>
        /// Works like ReadInt for an eight-byte value, and advances the stream by eight bytes.
        /// </summary>
        long ReadInt64(int pos)
        {
            byte[] data = new byte[8];
            _fs.Read(data, 0, 8);
            Array.Reverse(data);
            return BitConverter.ToInt64(data, 0);
        }

        /// <summary>
        /// Reads an eight-byte length and rejects it when it is negative or larger than the bytes
        /// left after the length field. For example, in a 1000-byte file with the stream at 20
        /// after the read, the length may be at most 980.
        /// </summary>
        long ReadSize(int pos)
        {
            long size = ReadInt64(pos);
            if (size < 0 || size > _fs.Length - _fs.Position)
            {
                throw new InvalidDataException("Invalid size in backup file");
            }
            return size;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnExtractAll_Click(object sender, RoutedEventArgs e)
        {
            // Passes every library song with its offset, since both lists follow the library
            // order.
            ExtractProgress ep = new ExtractProgress(_fs, _ldm.Songs, _offsets, _outputDir);
            ep.Owner = this;
            ep.ShowDialog();
        }

        private void btnExtract_Click(object sender, RoutedEventArgs e)
        {
            //Extract the selected song only
            Song song = (Song)songListView.SelectedItem;
            // The offset is found from the song's index in _ldm.Songs, not its place in the
            // filtered or sorted view, because _offsets follows the library order.
            int offIndex = _ldm.Songs.IndexOf(song);
            ExtractProgress ep = new ExtractProgress(_fs, new List<Song>{song}, 
                new List<int>{_offsets[offIndex]}, _outputDir);
            ep.Owner = this;
            ep.ShowDialog();
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            VistaFolderBrowserDialog vfbd = new VistaFolderBrowserDialog();
            bool? result = vfbd.ShowDialog();
            if (result == true && result.HasValue)
            {
                _outputDir = vfbd.SelectedPath;
                tbOutput.Text = _outputDir;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The database is closed before its temporary copy is deleted. A failed delete is
            // ignored and leaves the file behind.
            if (_fs != null)
            {
                _fs.Close();
            }
            if (_ldm != null)
            {
                _ldm.CloseDatabase();
                try
                {
                    File.Delete(_dbFile);
                }
                catch (Exception) { }
            }
        }

        private void songListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Retrieve the coordinate of the mouse position.
            Point pt = e.GetPosition(songListView);

            // Perform the hit test to see if hit test on an item.
            HitTestResult result = VisualTreeHelper.HitTest(songListView, pt);
            DependencyObject target = result.VisualHit;

            // Walks up from the element under the pointer until it finds a ListViewItem. A double
            // click on a header or on empty space finds none and extracts nothing.
            while (target != null)
            {
                if (target is ListViewItem)
                {
                    break;
                }
                else
                {
                    target = VisualTreeHelper.GetParent(target);
                }
            }
            if (target != null)
            {
                //Export Song
                Song song = (Song)((ListViewItem)target).Content;
                int offIndex = _ldm.Songs.IndexOf(song);
                ExtractProgress ep = new ExtractProgress(_fs, new List<Song> { song }, 
                    new List<int> { _offsets[offIndex] }, _outputDir);
                ep.ShowDialog();
            }
        }

        private void songListView_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Retrieve the coordinate of the mouse position.
            Point pt = e.GetPosition(songListView);

            // Perform the hit test to see if hit test on an item.
            HitTestResult result = VisualTreeHelper.HitTest(songListView, pt);
            DependencyObject target = result.VisualHit;

            while (target != null)
            {
                if (target is ListViewItem)
                {
                    break;
                }
                else
                {
                    target = VisualTreeHelper.GetParent(target);
                }
            }
            //Make sure the context applies to the item the user right clicked.
            songListView.SelectedItem = target != null ? ((ListViewItem)target).Content : null;
            // Right-clicking empty space clears the selection and disables the extract entry, but
            // the menu still opens.
            extractSongMenuItem.IsEnabled = target != null;
            songListContext.IsOpen = true;
        }

        private void songListView_Click(object sender, RoutedEventArgs e)
        {
            // Look for a potential click on a header.
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;
            // Only sort when the header is clicked.
            if (null != headerClicked && headerClicked.Role != GridViewColumnHeaderRole.Padding)
            {
                // A newly clicked header starts ascending. Clicking the same header again flips
                // the previous direction.
                ListSortDirection direction;
                // Choose what to sort according to the clicked header.
                if (headerClicked != _lastHeaderClicked)
                {
                    direction = ListSortDirection.Ascending;
                }
                else if (_lastDirection == ListSortDirection.Ascending)
                {
                    direction = ListSortDirection.Descending;
                }
                else
                {
                    direction = ListSortDirection.Ascending;
                }
                // The header text is used as the property name to sort by, and "Album/Book" is
                // mapped to the Book property.
                string sortBy = headerClicked.Column.Header as string;
                if (sortBy.Equals("Album/Book"))
                {
                    sortBy = "Book";
                }
                Sort(sortBy, direction);
                _lastSortColumn = sortBy;

                if (direction == ListSortDirection.Ascending)
                {
                    headerClicked.Column.HeaderTemplate =
                      Resources["HeaderTemplateArrowUp"] as DataTemplate;
                }
                else
                {
                    headerClicked.Column.HeaderTemplate =
                      Resources["HeaderTemplateArrowDown"] as DataTemplate;
                }
                // Remove arrow from previously sorted header
                if (_lastHeaderClicked != null && _lastHeaderClicked != headerClicked)
                {
                    _lastHeaderClicked.Column.HeaderTemplate = null;
                } 
                _lastHeaderClicked = headerClicked;
                _lastDirection = direction;
            }
        }

        private void Sort(string sortBy, ListSortDirection direction)
        {
            // Sorts the default collection view of the bound list, so _displayList keeps its own
            // order. Clearing first means only one sort key is active at a time.
            ICollectionView dataView =
              CollectionViewSource.GetDefaultView(songListView.ItemsSource);

            dataView.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(sortBy, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();
        }

        private void sourceTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing All while everything is already shown changes nothing, so the list is not
            // rebuilt.
            if (_showAll && sourceTypeCombo.SelectedIndex == 0)
            {
                return;
            }
            // The flag is cleared first, and case 0 sets it back for All. Each other index maps to
            // one source type.
            _showAll = false;
            switch (sourceTypeCombo.SelectedIndex)
            {
                case 0:         //All
                    _source = Song.SourceType.SheetMusic;
                    _showAll = true;
                    break;
                case 1:         //Sheet Music
                    _source = Song.SourceType.SheetMusic;
                    break;
                case 2:         //Tab
                    _source = Song.SourceType.Tab;
                    break;
                case 3:         //Lyrics
                    _source = Song.SourceType.Lyrics;
                    break;
                case 4:         //Chords
                    _source = Song.SourceType.Chords;
                    break;
                case 5:         //Lead Sheet
                    _source = Song.SourceType.LeadSheet;
                    break;
                case 6:         //Charts
                    _source = Song.SourceType.Charts;
                    break;
                case 7:         //Other
                    _source = Song.SourceType.Other;
                    break;
            }
            FilterList();
        }

        private void FilterList()
        {
            // An empty search shows the source-filtered library through CopyList.
            if (searchText.Text.Length == 0)
            {
                CopyList();
            }
            else
            {
                // Matching is a substring test on lowercased text, so "bach" matches an artist
                // "J.S. Bach". The continue statements add a song at most once even when several
                // columns match.
                string search = searchText.Text.ToLower();
                _displayList.Clear();
                foreach (Song s in _ldm.Songs)
                {
                    if ((_filter == FilterColumn.All || _filter == FilterColumn.Title) && 
                        s.Title.ToLower().Contains(search))
                    {
                        _displayList.Add(s);
                        continue;
                    }
                    if ((_filter == FilterColumn.All || _filter == FilterColumn.Artist) && 
                        s.Artist.ToLower().Contains(search))
                    {
                        _displayList.Add(s);
                        continue;
                    }
                    if ((_filter == FilterColumn.All || _filter == FilterColumn.Album) && 
                        s.Book.ToLower().Contains(search))
                    {
                        _displayList.Add(s);
                        continue;
                    }
                    if ((_filter == FilterColumn.All || _filter == FilterColumn.Genre) && 
                        s.Genre.ToLower().Contains(search))
                    {
                        _displayList.Add(s);
                    }
                }
            }
        }

        private void searchText_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilterList();
        }

        private void searchByCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo's index becomes the column filter directly; see FilterColumn.
            _filter = (FilterColumn)searchByCombo.SelectedIndex;
            FilterList();
        }

        private void songListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Extract is enabled only while a row is selected.
            btnExtract.IsEnabled = songListView.SelectedIndex >= 0;
        }

        private void extractSongMenuItem_Click(object sender, RoutedEventArgs e)
        {
            btnExtract_Click(sender, e);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Extracted files go to the backup file's folder unless another folder is chosen.
            _outputDir = Path.GetDirectoryName(_backupFile);
            tbOutput.Text = _outputDir;
            Title = "Contents of " + Path.GetFileName(_backupFile) + " - Reading file, please wait...";
            try
            {
                // The stream stays open for the window's lifetime, because extraction later reads
                // from it at the recorded offsets.
                _fs = new FileStream(_backupFile, System.IO.FileMode.Open);

                int pos = 0;
                // The file starts with a four-byte version code, followed by an eight-byte
                // database length and then the database bytes.
                int version = ReadInt(pos);

                if (version != BackupDialog.BACKUP_VERSION_1_CODE && version != BackupDialog.BACKUP_VERSION_2_CODE &&
                    version != BackupDialog.BACKUP_VERSION_3_CODE)     		//Identifier int, close if not a valid backup file
                {
                    MessageBox.Show("Invalid backup file", "Not a Valid Backup File");
                    Close();
                    return;
                }
                pos += 4;

                long dbSize = ReadSize(pos);           //Db file size
                pos += 8;

                // The whole database is held in memory and then written to a temporary file under
                // the user's application data folder. The library is loaded from that file.
                byte[] db = new byte[dbSize];                   //Read db
                _fs.Read(db, 0, (int)dbSize);
                pos += (int)dbSize;

                string dbDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                    @"\Zubersoft\MobileSheetsCompanion";
                if (!Directory.Exists(dbDir))
                {
                    Directory.CreateDirectory(dbDir);
                }
                _dbFile = dbDir + @"\mobilesheetsbackup.db";
                FileStream fs = new FileStream(_dbFile, System.IO.FileMode.Create);         //Write db to temp file
                fs.Write(db, 0, (int)dbSize);
                fs.Close();

                _ldm = new LibraryDataManager(int.MaxValue);

                int index = 0;

                // Files with the second or third code carry an eight-byte song id before each song
                // record. Version 1 files list their records in library order.
                bool hasSongId = version >= BackupDialog.BACKUP_VERSION_2_CODE;
                long testKey = 0;

                // Version 3 places the marker before the first song id. If the eight bytes read
                // are not the marker, pos moves back to one byte past where that read began and
                // steps forward one byte at a time until the marker is found, then skips past it.
                // For example, a marker at p+3 is tried at p+1, p+2 and p+3, which leaves pos at
                // p+11.
                if (version == BackupDialog.BACKUP_VERSION_3_CODE)
                {
                    //Get test key, this is here in case we get off key on the backup cause of a corrupted byte.
                    testKey = ReadInt64(pos);
                    pos += 8;
                    _fs.Position = pos;
                    if (testKey != BackupDialog.MAGIC_KEY)
                    {
                        pos -= 7;
                        _fs.Position = pos;
                        //Try to find the key, scanning forward byte by byte
                        while (testKey != BackupDialog.MAGIC_KEY)
                        {
                            // Fails once fewer than eight bytes remain from pos, so the scan
                            // cannot read past the end.
                            if (pos > _fs.Length - 8)
                            {
                                throw new InvalidDataException("Key not found in backup file");
                            }
                            testKey = ReadInt64(pos);
                            if (testKey != BackupDialog.MAGIC_KEY)
                            {
                                pos++;
                            }
                            else
                            {
                                pos += 8;
                            }
                            _fs.Position = pos;
                        }
                    }
                }

                long curSongId = -1;
                
                //Get current song id
                if (hasSongId)
                {
                    curSongId = ReadInt64(pos);
                    pos += 8;
                    _fs.Position = pos;
                }

                // Offsets are filled only after the library loads. _offsets gets one zero entry
                // per song up front so each entry can be set by index.
                if (_ldm.PopulateLibraryObjects(_dbFile, true))
                {
                    _offsets.AddRange(new int[_ldm.Songs.Count]);
                    // The walk stops after as many records as the library has songs, or, when song
                    // ids are present, at a negative id.
                    while (index < _ldm.Songs.Count && (!hasSongId || curSongId >= 0))
                    {
                        Song curSong = null;
                        if (hasSongId)
                        {
                            // An id with no matching song leaves curSong null, and the load ends
                            // with an error.
                            _ldm.SongMapping.TryGetValue((int)curSongId, out curSong);
                        }
                        else
                        {
                            curSong = _ldm.Songs[index];
                        }

                        if (curSong == null)
                        {
                            MessageBox.Show("Error reading backup file. Unable to view song data.", "Error Opening File");
                            Close();
                            return;
                        }
                        // The recorded offset is where this song's first media length field
                        // starts, just past any marker and id.
                        _offsets[_ldm.Songs.IndexOf(curSong)] = pos;

                        //Read the image and audio files
                        for (int x = 0, bound = curSong.Images.Count; x < bound; ++x)
                        {
                            // Each image, and then each audio file, is an eight-byte length
                            // followed by that many bytes. Only the lengths are read here, to skip
                            // ahead; for example, a 2048-byte image moves pos by 2056.
                            dbSize = ReadSize(pos);
                            pos += 8 + (int)dbSize;
                            _fs.Position = pos;
                        }
                        for (int x = 0; x < curSong.AudioFiles.Count; ++x)
                        {
                            dbSize = ReadSize(pos);
                            pos += 8 + (int)dbSize;
                            _fs.Position = pos;
                        }
                        index++;
                        // A marker and the next id are read only between songs, so none is
                        // expected after the last record.
                        if (index < _ldm.Songs.Count)
                        {
                            // Uses the same forward scan as before the first record when the
                            // marker is not at pos.
                            if (version == BackupDialog.BACKUP_VERSION_3_CODE)
                            {
                                //Get test key, this is here in case we get off key on the backup cause of a corrupted byte.
                                testKey = ReadInt64(pos);
                                pos += 8;
                                _fs.Position = pos;
                                if (testKey != BackupDialog.MAGIC_KEY)
                                {
                                    pos -= 7;
                                    _fs.Position = pos;
                                    //Try to find the key, scanning forward byte by byte
                                    while (testKey != BackupDialog.MAGIC_KEY)
                                    {
                                        if (pos > _fs.Length - 8)
                                        {
                                            throw new InvalidDataException("Key not found in backup file");
                                        }
                                        testKey = ReadInt64(pos);
                                        if (testKey != BackupDialog.MAGIC_KEY)
                                        {
                                            pos++;
                                        }
                                        else
                                        {
                                            pos += 8;
                                        }
                                        _fs.Position = pos;
                                    }
                                }
                            }
                            //Get song id
                            if (hasSongId)
                            {
                                curSongId = ReadInt64(pos);
                                pos += 8;
                                _fs.Position = pos;
                            }
                        }
                    }

                    //Now all positions of the songs are read. We can store these and build the list.
                    CopyList();

                    // The list is bound only after the whole walk succeeds.
                    songListView.ItemsSource = _displayList;
                }
                else
                {
                    MessageBox.Show("Error opening backup file. Unable to view song data", "Error Opening File");
                    Close();
                    return;
                }
            }
            catch (Exception)
            {
                // Any read, length or marker error ends up here and closes the window.
                // Window_Closing deletes the database copy only if the library manager was already
                // created.
                MessageBox.Show("Error opening backup file. Unable to view song data", "Error Opening File");
                Close();
                return;
            }

            // The reading notice is removed from the title only when loading finishes without an
            // error.
            Title = "Contents of " + Path.GetFileName(_backupFile);
        }
    }
}
