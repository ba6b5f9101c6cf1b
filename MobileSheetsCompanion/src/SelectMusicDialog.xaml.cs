/*
 * A WPF dialog that builds an ordered list of audio tracks from two sources: PC files, added by
 * file picker or drag and drop, and entries of the main window's tablet music library, added by
 * double-click. The constructor fills the working collection _audioTracks from the caller's titles
 * and paths and marks each path as PC when the file exists locally. When the window loads, the
 * library list is bound at once, or a background thread waits for MainWindow.MusicEntries and then
 * binds it on the UI thread. Selecting a track shows its tag metadata through ParseFile. On OK the
 * output lists are rebuilt in track order and StorageLocation is read from the combo box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using LibraryStorage;
using Microsoft.Win32;
using TagLib;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for SelectMusicDialog.xaml
    /// </summary>
    public partial class SelectMusicDialog : Window
    {
        /// <summary>
        /// Supplies MusicEntries to the library list and starts loading it when it is still null.
        /// </summary>
        private MainWindow _main;
        /// <summary>
        /// The last sorted header and its direction decide whether the next click on the same
        /// header reverses the order.
        /// </summary>
        private GridViewColumnHeader _lastHeaderClicked;
        private ListSortDirection _lastDirection = ListSortDirection.Descending;
        /// <summary>
        /// Either the same list object as MusicEntries when the filter is empty, or a new list of
        /// matches.
        /// </summary>
        private List<MusicLibraryEntry> _filteredList = new List<MusicLibraryEntry>();

        /// <summary>
        /// The working track list bound to lvTracks; btnOK_Click copies it into the three output
        /// lists.
        /// </summary>
        private ObservableCollection<AudioTrack> _audioTracks = new ObservableCollection<AudioTrack>();

        /* Dialog output */
        public List<string> TrackTitles { get; set; }
        /// <summary>
        /// TrackTitles and TrackPaths are the caller's own list objects, so OK clears and refills
        /// them in place; the three lists stay parallel by index.
        /// </summary>
        public List<string> TrackPaths { get; set; }
        public List<bool> IsLocalFile { get; set; }
        /// <summary>
        /// The selected index of cbStorage, which is -1 when nothing is selected.
        /// </summary>
        public int StorageLocation { get; set; }
        /// <summary>
        /// Lower-case extensions without a dot, the same set as the OpenFileDialog filter; drag and
        /// drop checks dropped files against it.
        /// </summary>
        private string[] allowedTypes = new[] { "3gp", "mp4", "m4a", "aac", "flac", "mp3", "mid", "xmf", "mxmf", "rtttl", "rtx", "ota", "imy", "ogg", "wav", "wma" };

        /// <summary>
        /// Only builds the XAML controls; _main and the output lists stay unset.
        /// </summary>
        public SelectMusicDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// currentTitles is indexed alongside currentFiles, so it needs at least as many items.
        /// Only the first path is shown in the detail fields, and only when it exists locally and
        /// contains neither sdPath nor removablePath.
        /// </summary>
        public SelectMusicDialog(MainWindow main, List<string> currentTitles, List<string> currentFiles, bool enableSDCard, bool enableRemovable, string sdPath, string removablePath)
        {
            InitializeComponent();
            
            _main = main;
            TrackTitles = currentTitles;
            TrackPaths = currentFiles;
            IsLocalFile = new List<bool>();

            if (currentFiles.Count > 0)
            {
                for (int i = 0; i < TrackPaths.Count; i++)
                {
                    string path = currentFiles[i];
                    bool isLocal = System.IO.File.Exists(path);
                    IsLocalFile.Add(isLocal);

                    if (isLocal && i == 0)
                    {
                        if (!path.Contains(sdPath) && !path.Contains(removablePath))
                        {
                            this.filePathText.Text = TrackPaths[0];
                            // ParseFile replaces this text in every branch, with "Artist - Title"
                            // from the tags or with the bare file name.
                            tbTrackTitle.Text = path;
                            // The extension is taken without its dot, so "song.flac" gives "flac"
                            // and "song.m4a" gives "m4a".
                            ParseFile(path, System.IO.Path.GetExtension(path).TrimStart('.').ToLower());
                        }
                    }

                    var track = new AudioTrack();
                    track.File = path;
                    track.Title = currentTitles[i];
                    track.Local = isLocal;
                    // Paths that do not exist on this PC are taken to be tablet files.
                    track.Source = isLocal ? "PC" : "Tablet";

                    _audioTracks.Add(track);
                }
            }

            if (enableRemovable)
            {
                // Appended after the items declared in XAML, so when it is chosen StorageLocation
                // reports the last index.
                cbStorage.Items.Add("Tablet Removable Storage (not removed during uninstall)");
            }

            lvTracks.ItemsSource = _audioTracks;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The library is not loaded yet, so loading is requested and a worker thread waits for
            // the result.
            if (_main.MusicEntries == null)
            {
                _main.InitializeMusicLibrary();
                System.Threading.Thread t = new System.Threading.Thread(CheckForLibrary);
                t.Start();
            }
            else
            {
                this.InitializeList();
            }
        }

        private void InitializeList()
        {
            this.trackList.ItemsSource = _main.MusicEntries;
            // Text typed into the filter box while the library was loading is applied now.
            if (tbFilter.Text.Length > 0)
            {
                tbFilter_TextChanged(tbFilter, null);
            }
            this.Title = "Select the Audio Tracks for the Song";
        }

        /// <summary>
        /// Runs on a worker thread and checks every 250 ms with no time limit. InitializeList is
        /// queued through the dispatcher because WPF controls may only be touched on the UI thread.
        /// </summary>
        private void CheckForLibrary()
        {
            while (_main.MusicEntries == null)
            {
                System.Threading.Thread.Sleep(250);
            }

            trackList.Dispatcher.BeginInvoke(
                new Action(InitializeList), null);
        }

        #region buttons
        /// <summary>
        /// Rebuilds the outputs from _audioTracks, so tracks added or removed in the dialog and
        /// their order are what the caller receives.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            StorageLocation = 0;
            TrackTitles.Clear();
            TrackPaths.Clear();
            IsLocalFile.Clear();
            foreach (AudioTrack track in _audioTracks)
            {
                TrackTitles.Add(track.Title);
                TrackPaths.Add(track.File);
                IsLocalFile.Add(track.Local);
            }
            StorageLocation = cbStorage.SelectedIndex;
            // Setting DialogResult closes a window shown with ShowDialog; on a window opened with
            // Show the setter throws, and the exception is swallowed so that Close still runs.
            try
            {
                this.DialogResult = true;
            }
            catch (Exception)
            { }
            try
            {
                this.Close();
            }
            catch (Exception)
            { }
        }
        #endregion

        #region sorting
        /// <summary>
        /// sortBy must be a property name of the bound items. The sort lives on the default view of
        /// the current ItemsSource, so a new ItemsSource from the filter comes without it.
        /// </summary>
        private void Sort(string sortBy, System.ComponentModel.ListSortDirection direction)
        {
            ICollectionView dataView =
              CollectionViewSource.GetDefaultView(trackList.ItemsSource);

            dataView.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(sortBy, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();
        }

        /// <summary>
        /// A new header sorts ascending and a repeated click flips the direction. For example,
        /// Title gives ascending, Title again gives descending, and then Artist gives ascending.
        /// </summary>
        void trackList_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked =
                  e.OriginalSource as GridViewColumnHeader;
            ListSortDirection direction;

            // The Padding header is the filler to the right of the last column and has no column
            // to sort.
            if (headerClicked != null &&
                headerClicked.Role != GridViewColumnHeaderRole.Padding)
            {
                if (headerClicked != _lastHeaderClicked)
                {
                    direction = ListSortDirection.Ascending;
                }
                else
                {
                    if (_lastDirection == ListSortDirection.Ascending)
                    {
                        direction = ListSortDirection.Descending;
                    }
                    else
                    {
                        direction = ListSortDirection.Ascending;
                    }
                }

                // The header text is used as the property name, so column headers must match
                // property names of MusicLibraryEntry.
                string header = headerClicked.Column.Header as string;
                Sort(header, direction);

                if (direction == ListSortDirection.Ascending)
                {
                    // The arrow template marks the current sort column and direction.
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
        #endregion

        #region Filter Textbox
        /// <summary>
        /// An empty filter shows the whole library again. Otherwise an entry is kept when the text
        /// appears anywhere in its title, album or artist, ignoring case. The list is replaced each
        /// time, so any sort set earlier is not kept. While the library is still loading nothing is
        /// filtered; InitializeList applies the text once it has loaded.
        /// </summary>
        private void tbFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_main.MusicEntries == null)
            {
                return;
            }
            if (tbFilter.Text.Length == 0)
            {
                // Shares the library list itself, not a copy.
                _filteredList = _main.MusicEntries;
            }
            else
            {
                _filteredList = new List<MusicLibraryEntry>();
                foreach (MusicLibraryEntry entry in _main.MusicEntries)
                {
                    if (entry.Title.IndexOf(tbFilter.Text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        entry.Album.IndexOf(tbFilter.Text, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        entry.Artist.IndexOf(tbFilter.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _filteredList.Add(entry);
                    }
                }
            }

            trackList.ItemsSource = _filteredList;
        }

        /// <summary>
        /// Adds the library entry under the pointer as a tablet track titled "Artist - Title". A
        /// click on the header or on empty space finds no ListViewItem and adds nothing. Duplicates
        /// are not checked, so the same entry can be added twice.
        /// </summary>
        private void trackList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Walk up the element tree to the real item.
            var hit = VisualTreeHelper.HitTest(trackList, e.GetPosition(trackList));
            DependencyObject dep = hit.VisualHit;
            while (dep != null)
            {
                if (dep is ListViewItem)
                {
                    break;
                }
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (dep != null)
            {
                MusicLibraryEntry item = (MusicLibraryEntry)((ListViewItem)dep).Content;
                if (item != null)
                {
                    var track = new AudioTrack();
                    track.File = item.FilePath;
                    track.Title = item.Artist + " - " + item.Title;
                    track.Local = false;
                    track.Source = "Tablet";

                    _audioTracks.Add(track);
                    lvTracks.ItemsSource = _audioTracks;
                }
            }

        }
        #endregion

        /// <summary>
        /// Picks one file at a time; the extension passed on is lower case without its dot, so
        /// "Song.MP3" gives "mp3".
        /// </summary>
        private void addButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fb = new OpenFileDialog();
            fb.CheckFileExists = true;
            fb.Multiselect = false;
            fb.Filter = "Audio Files|*.3gp;*.mp4;*.m4a;*.aac;*.flac;*.mp3;*.mid;*.xmf;*.mxmf;*.rtttl;*.rtx;*.ota;*.imy;*.ogg;*.wav;*.wma";
            fb.AddExtension = false;

            if (fb.ShowDialog() == true)
            {
                AddFile(fb.FileName, System.IO.Path.GetExtension(fb.FileName).TrimStart('.').ToLower());
            }
        }

        /// <summary>
        /// The track title is read back from tbTrackTitle after ParseFile, so it is either "Artist
        /// - Title" from the tags or the file name without its extension. If any step throws, no
        /// track is added.
        /// </summary>
        private void AddFile(string fileName, string ext)
        {
            try
            {
                var track = new AudioTrack();
                track.File = fileName;

                ParseFile(fileName, ext);

                track.Title = this.tbTrackTitle.Text;
                track.Local = true;
                track.Source = "PC";

                _audioTracks.Add(track);
                lvTracks.ItemsSource = _audioTracks;
            }
            catch (Exception)
            { }
        }

        private void tabControl1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Fills the detail fields for one file. TagLib.File.Create throws for files it cannot open
        /// or read, such as tablet paths not present on the PC, and the catch branch then shows the
        /// bare file name and the extension as file type. When tags are read, the album artist is
        /// preferred and the track artist is used only when the album artist is null.
        /// </summary>
        private void ParseFile(string fileName, string ext)
        {
            try
            {
                TagLib.File tag = TagLib.File.Create(fileName);
                this.filePathText.Text = fileName;
                if (tag != null)
                {
                    if (tag.Tag.FirstAlbumArtist != null)
                    {
                        tbTrackTitle.Text = tag.Tag.FirstAlbumArtist + " - " + tag.Tag.Title;
                        tbArtist.Text = (string.Join(", ", tag.Tag.FirstAlbumArtist));
                    }
                    else
                    {
                        tbTrackTitle.Text = tag.Tag.FirstArtist + " - " + tag.Tag.Title;
                        tbArtist.Text = (string.Join(", ", tag.Tag.FirstArtist));
                    }
                    tbFileType.Text = tag.MimeType;
                    // TagLib mime types have the form "taglib/mp3", which is shown as "mp3".
                    tbFileType.Text = tbFileType.Text.Replace("taglib/", "");
                    tbBitRate.Text = tag.Properties.AudioBitrate.ToString();
                    tbTitle.Text = tag.Tag.Title;
                    tbAlbum.Text = tag.Tag.Album;
                    // For example, a length of 3 minutes 5 seconds is shown as "00:03:05".
                    tbDuration.Text = tag.Properties.Duration.ToString(@"hh\:mm\:ss");
                }
                else
                {
                    tbTrackTitle.Text = System.IO.Path.GetFileNameWithoutExtension(fileName);
                    tbFileType.Text = "Unable to read metadata";
                    tbBitRate.Text = "";
                    tbTitle.Text = "";
                    tbArtist.Text = "";
                    tbAlbum.Text = "";
                    tbDuration.Text = "";
                }
            }
            catch (Exception)
            {
                tbTrackTitle.Text = System.IO.Path.GetFileNameWithoutExtension(fileName);
                tbArtist.Text = "";
                tbFileType.Text = ext;
                tbBitRate.Text = "";
                tbTitle.Text = "";
                tbAlbum.Text = "";
                tbDuration.Text = "";
            }
        }

        /// <summary>
        /// Shows the first newly selected track. When the selection is only cleared, AddedItems is
        /// empty, the index throws, and the exception is ignored so the fields keep their last
        /// values.
        /// </summary>
        private void lvTracks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                AudioTrack track = (AudioTrack)e.AddedItems[0];
                ParseFile(track.File, System.IO.Path.GetExtension(track.File).TrimStart('.').ToLower());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Removes the track under the pointer from the list; a double-click that hits nothing
        /// returns early.
        /// </summary>
        private void lvTracks_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DependencyObject obj = null;

            var hit = VisualTreeHelper.HitTest(lvTracks, e.GetPosition(lvTracks));
            if (hit != null)
            {
                obj = hit.VisualHit;
            }
            else
            {
                return;
            }

            while (obj != null)
            {
                if (obj is ListViewItem)
                {
                    break;
                }
                obj = VisualTreeHelper.GetParent(obj);
            }

            if (obj != null)
            {
                AudioTrack item = ((ListViewItem)obj).Content as AudioTrack;
                if (item != null)
                {
                    _audioTracks.Remove(item);
                    lvTracks.ItemsSource = _audioTracks;
                }
            }
        }

        /// <summary>
        /// Leaves the caller's lists unchanged, since only btnOK_Click writes to them.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Accepts the drag only when every dropped file has an allowed extension. For example,
        /// "a.mp3" with "b.txt" sets the effect to None for the whole set.
        /// </summary>
        private void Window_DragEnter(object sender, DragEventArgs e)
        {
            try
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop, true) == true)
                {
                    //loop through the files
                    String[] files = (String[])e.Data.GetData(DataFormats.FileDrop);
                    foreach (String file in files)
                    {
                        String ext = System.IO.Path.GetExtension(file).TrimStart('.').ToLower();

                        bool isAllowed = false;
                        foreach (string allowed in allowedTypes)
                        {
                            if (allowed.Equals(ext, StringComparison.OrdinalIgnoreCase))
                            {
                                isAllowed = true;
                                break;
                            }
                        }
                        if (!isAllowed)
                        {
                            e.Effects = DragDropEffects.None;
                            return;
                        }
                    }
                    e.Effects = DragDropEffects.Copy;
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }
            catch (Exception)
            {
            }

            e.Handled = true;
        }

        private void Window_DragLeave(object sender, DragEventArgs e)
        {

        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {

        }

        /// <summary>
        /// Unlike DragEnter, this checks each file on its own: allowed files are added and the rest
        /// are skipped without notice. The extensions in allowedTypes are unique, so each file is
        /// added at most once.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            try
            {
                String[] files = (String[])e.Data.GetData(DataFormats.FileDrop);
                foreach (String file in files)
                {
                    String ext = System.IO.Path.GetExtension(file).TrimStart('.').ToLower();
                    foreach (string allowed in allowedTypes)
                    {
                        if (allowed.Equals(ext, StringComparison.OrdinalIgnoreCase))
                        {
                            AddFile(file, ext);
                        }
                    }
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Drag drop operation failed");
            }

            e.Handled = true;
        }

        /// <summary>
        /// One row of lvTracks. Local is true for PC files, and Source holds the display text "PC"
        /// or "Tablet".
        /// </summary>
        public class AudioTrack
        {
            public string Title { get; set; }
            public string File { get; set; }
            public bool Local { get; set; }
            public string Source { get; set; }
        }
    }
}
