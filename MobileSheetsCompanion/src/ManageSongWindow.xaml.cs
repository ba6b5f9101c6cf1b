/*
 * Runs the dialog that adds, copies or edits a song. It collects image or PDF pages into imageList
 * and an ImagePreviewer, gathers title, artist, book, genre, key, difficulty, custom text, a PDF
 * page range, per-page zoom and audio tracks, and on OK writes the song to the library through
 * LibraryDataManager and sends it to the tablet through ConnectionHandler. The constructors only
 * record the mode and inputs; Window_Loaded builds the previewer once the grid has its size and
 * then fills the controls. _curSong is the working copy that every handler edits, while
 * _ignoreChange and _ignoreSelChange stop programmatic control updates from feeding back into
 * their own handlers. When local audio tracks are chosen, OK first sends them on a worker thread,
 * waits for OnTrackPaths to set PathReceived, and then calls OK again on the UI thread to save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LibraryStorage;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using Utility;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for ManageSongWindow.xaml
    /// </summary>
    public partial class ManageSongWindow : Window, PreviewParent
    {
        /// <summary>
        /// Added to cbStorage as the second item when the tablet reports a removable path;
        /// okButton_Click treats any SelectedIndex above 0 as storage location 2.
        /// </summary>
        public const string RemovableString = "On Tablet Removable Storage";
        private LibraryDataManager _ldm;
        /// <summary>
        /// True only when the edit/copy constructor is called with isCopy false; it sends
        /// okButton_Click down the UPDATE branch instead of AddSong.
        /// </summary>
        private bool _isEdit = false;
        /// <summary>
        /// The library's own Song object in edit and copy mode, null in the add modes. Changes go
        /// to the _curSong clone and are copied back only on a successful OK, so cancelling leaves
        /// this object as it was.
        /// </summary>
        private Song _originalSong;
        private ImagePreviewer _previewer;

        /// <summary>
        /// Set while code changes imageList's selection itself, so imageList_SelectionChanged does
        /// not navigate the previewer a second time.
        /// </summary>
        private bool _ignoreSelChange;
        /// <summary>
        /// Set only by the constructor that takes a file list; Window_Loaded reads it once the
        /// previewer exists.
        /// </summary>
        private List<string> _filesToLoad;

        /// <summary>
        /// Working copy bound to the previewer; its Images, Pages, StartingPage and ZoomPerPage are
        /// edited in place by the page and zoom handlers.
        /// </summary>
        private Song _curSong = new Song();
        /// <summary>
        /// Parallel to _curAudioFiles: entry i of each describes the same track, and okButton_Click
        /// writes them to Audios as pairs.
        /// </summary>
        private List<string> _curAudioTitles = new List<string>();
        private List<string> _curAudioFiles = new List<string>();
        /// <summary>
        /// Passed to _previewer.DeleteBitmap each time an image is removed.
        /// </summary>
        private List<int> _annotationsIdsToDelete = new List<int>();
        /// <summary>
        /// Images produced by PdfConvertDlg and added to this song; the list goes to SendSong on
        /// OK.
        /// </summary>
        private List<string> _convertedImagesToDelete = new List<string>();
        /// <summary>
        /// Parallel to _curAudioFiles; a true entry marks a track on this computer that has to be
        /// sent to the tablet before the song is saved.
        /// </summary>
        private List<bool> _localTracks = new List<bool>();
        private ConnectionHandler _handler;
        /// <summary>
        /// Reset by SendAudioTracks, set by OnTrackPaths, and polled by WaitForAudioPaths;
        /// okButton_Click saves without resending audio once it is true.
        /// </summary>
        public bool PathReceived { get; set; }

        /// <summary>
        /// Called with the saved song in the add and copy paths only; edits update the existing
        /// object instead.
        /// </summary>
        public delegate void AddNewSongDelegate(Song song);

        /// <summary>
        /// Chosen from the first file's extension and passed to AddFile for every file, because a
        /// song holds either one PDF or only images.
        /// </summary>
        private bool _usingPdfs;
        private MainWindow _owner;
        /// <summary>
        /// Storage location chosen in SelectMusicDialog and handed to SendTracks.
        /// </summary>
        private int _trackStorage;

        /// <summary>
        /// Set once okButton_Click has already called FreeRequest, so Window_Closed does not free
        /// the same request again.
        /// </summary>
        private bool _okClicked;
        /// <summary>
        /// Becomes false when cloning the song fails in the edit/copy constructor, which then
        /// returns early.
        /// </summary>
        private bool _isValid = true;
        public bool IsValid
        {
            get { return _isValid; }
        }

        /// <summary>
        /// Set around programmatic updates to sliders and numeric boxes so their ValueChanged
        /// handlers return at once instead of rewriting the song or bouncing values back.
        /// </summary>
        private bool _ignoreChange = false;
        /// <summary>
        /// Page total reported by the previewer's AddFile and ReloadCurrentImage calls; a positive
        /// value enables the PDF range controls and bounds endPageSlider, and a negative total
        /// after loading files closes the window.
        /// </summary>
        private int _pageCount;

        /// <summary>
        /// Background thread that waits for the handler to finish sending before requesting this
        /// song; cancel and OK abort it if it is still alive.
        /// </summary>
        private Thread _retrievalThread;
        private bool _isCopy = false;

        private AddNewSongDelegate _addDel;

        private Preferences _prefs;

        /// <summary>
        /// Builds the previewer at once, before the window is laid out; Window_Loaded later
        /// replaces it with a new one sized to the grid.
        /// </summary>
        public ManageSongWindow(ConnectionHandler handler, MainWindow owner, Preferences prefs)
        {
            _prefs = prefs;
            InitializeComponent();

            // Safe before _previewer exists: with nothing selected ResetImages only disables and
            // zeroes controls and returns before touching the previewer.
            ResetImages();

            _previewer = new ImagePreviewer(this, imageGrid.ActualWidth, imageGrid.ActualHeight, outlineRect, imageGrid,
                imageGrid.Children.Count + 1, false, false, true);
            _previewer.InitializeSetList(new[] {_curSong}, false);
            _handler = handler;
            _owner = owner;
        }

        /// <summary>
        /// Edit when isCopy is false, copy when true. The song is cloned so all editing happens on
        /// _curSong, and the song's files are then requested from the tablet, either now or from a
        /// background thread if a transfer is already running.
        /// </summary>
        public ManageSongWindow(LibraryDataManager ldm, Song song, AddNewSongDelegate del, ConnectionHandler handler, MainWindow owner, Preferences prefs, bool isCopy)
        {
            _prefs = prefs;
            InitializeComponent();
            imageLoadingText.Text = Settings._previewImages ? "Transferring file" : "Previewing Disabled";
            _isEdit = !isCopy;
            _isCopy = isCopy;
            _ldm = ldm;
            _addDel = del;
            _handler = handler;
            _originalSong = song;

            try
            {
                // A failing clone leaves the window unusable, so IsValid becomes false and no
                // transfer is requested.
                _curSong.Clone(song);
            }
            catch (Exception)
            {
                MessageBox.Show("Error encountered while trying to load song.", "Error While Loading");
                _isValid = false;
                return;
            }

            Title = _isCopy ? "Copy Song" : "Edit Song";

            // A request cannot be made while the handler is sending, so TransferThread waits for
            // the send to end and requests afterwards.
            if (_handler.IsSending)
            {
                if (Settings._previewImages)
                {
                    MessageBox.Show("Files are currently being transferred to the tablet. Files for this song cannot be retrived from the tablet until the current files finish transferring.");
                }
                _retrievalThread = new Thread(TransferThread);
                _retrievalThread.Start();
            }
            else
            {
                try
                {
                    // Passes this window as the PreviewParent that receives the transfer.
                    _handler.TransferSong(_curSong, this);
                }
                catch (Exception)
                {
                    MessageBox.Show("Error occurred while requesting song from tablet. Preview may not show correctly.");
                }
            }

            _owner = owner;
        }

        /// <summary>
        /// Polls IsSending every 200 ms with no time limit, then makes the same request the
        /// constructor would have made; it is aborted if the window is cancelled or saved first.
        /// </summary>
        public void TransferThread()
        {
            while (_handler.IsSending)
            {
                Thread.Sleep(200);
            }

            _handler.TransferSong(_curSong, this);
        }

        /// <summary>
        /// Empty add mode: no song or files yet, so the preview shows a prompt until files are
        /// added.
        /// </summary>
        public ManageSongWindow(LibraryDataManager ldm, AddNewSongDelegate del, ConnectionHandler handler, MainWindow owner, Preferences prefs)
        {
            _prefs = prefs;
            InitializeComponent();
            _ldm = ldm;
            imageLoadingText.Text = "Add pdf or image files";
            _addDel = del;
            _handler = handler;
            _owner = owner;
        }

        /// <summary>
        /// Add mode with files already chosen; they are only stored here and loaded in
        /// Window_Loaded, where the previewer exists.
        /// </summary>
        public ManageSongWindow(LibraryDataManager ldm, List<string> files, AddNewSongDelegate del, ConnectionHandler handler, MainWindow owner, Preferences prefs)
        {
            _prefs = prefs;
            InitializeComponent();
            _ldm = ldm;
            _addDel = del;
            _filesToLoad = files;
            _handler = handler;
            _owner = owner;
        }

        /// <summary>
        /// Makes the canvas as tall as the image grid and as wide as the primary screen's aspect
        /// ratio allows; for example, a 600-high grid on 1920 by 1080 screen metrics gets a width
        /// of 600 × 1.777… ≈ 1067.
        /// </summary>
        protected void SetupPreviewCanvas()
        {
            previewCanvas.Height = imageGrid.Height;
            previewCanvas.Width = previewCanvas.Height * (SystemParameters.FullPrimaryScreenWidth / SystemParameters.FullPrimaryScreenHeight);
        }

        /// <summary>
        /// Builds a title from a file name and writes it to titleText. Underscores become spaces, a
        /// space is inserted before a capital that follows a non-capital, non-space character, runs
        /// of spaces collapse to one, and scanning stops at the last dot. For files other than .pdf
        /// or .PDF, trailing digits are dropped: "MyFavoriteSong_02.png" becomes "My Favorite Song
        /// " (the trailing space is trimmed on OK), while "Hymn_12.pdf" keeps "Hymn 12".
        /// </summary>
        protected void ExtractSongName(string fileName)
        {
            string fileOnly = Path.GetFileName(fileName);
            string newName = "";
            bool firstLetter = true;
            bool lastWasSpace = false;
            bool prevWasUpper = false;
            // Done first so underscores go through the space-collapsing branch like real spaces.
            fileOnly = fileOnly.Replace('_', ' ');
            // Only the last dot ends the title; earlier dots are copied as ordinary characters,
            // and with no dot (-1) the whole name is used.
            int ext = fileOnly.LastIndexOf('.');
            int index = 0;
            foreach (var ch in fileOnly)
            {
                if (char.IsUpper(ch))
                {
                    // firstLetter is true only for the first character, so no space is placed before
                    // a leading capital. prevWasUpper keeps a run of capitals together, e.g. "ABC".
                    if (!firstLetter && !lastWasSpace && !prevWasUpper)
                        newName += " ";
                    prevWasUpper = true;
                    newName += ch;
                    lastWasSpace = false;
                }
                else if (ch == '.' && index == ext)
                {
                    if (fileOnly.EndsWith(".pdf") || fileOnly.EndsWith(".PDF"))
                        break;
                    //assume any number on the end is excess
                    while (newName.Length > 0 && char.IsDigit(newName[newName.Length - 1]))
                        newName = newName.Remove(newName.Length - 1, 1);
                    break;
                }
                else if (ch == ' ')
                {
                    // Collapses runs such as "A   B" to "A B"; the first space of a run is kept.
                    if (!lastWasSpace)
                    {
                        lastWasSpace = true;
                        newName += ch;
                    }
                }
                else
                {
                    // Lower-case letters, digits and punctuation clear prevWasUpper, so "Song2Go"
                    // becomes "Song2 Go".
                    lastWasSpace = false;
                    prevWasUpper = false;
                    newName += ch;
                }

                firstLetter = false;
                index++;
            }
            titleText.Text = newName;
        }

        /// <summary>
        /// Fills the artist and book drop-downs from the library and gives tbCustom one song per
        /// distinct non-empty Custom value, keeping the first song found for each value. Any
        /// exception is swallowed, so missing library data just leaves the lists empty.
        /// </summary>
        protected void InitializeCombos()
        {
            try
            {
                artistText.ItemsSource = _ldm.Artists;
                albumText.ItemsSource = _ldm.Books;
                var tempDict = new Dictionary<string, Song>();
                List<Song> customTitles = new List<Song>();
                foreach (var song in _ldm.Songs)
                {
                    // The dictionary serves only as a set of Custom values already seen.
                    if (song.Custom.Length > 0 && !tempDict.TryGetValue(song.Custom, out _))
                    {
                        tempDict[song.Custom] = song;
                        customTitles.Add(song);
                    }
                }
                tbCustom.ItemsSource = customTitles;

                //if we're editing, fill everything out
                if (_originalSong != null)
                {
                    // Only for an existing song: the key enum and difficulty are used directly as
                    // list indexes.
                    cbKey.SelectedIndex = (int) _curSong.SongKey;
                    cbDifficulty.SelectedIndex = _curSong.Difficulty;
                }
            }
            catch (Exception)
            {
            }
        }

        public Song Song { get { return _curSong; } }

        /// <summary>
        /// Shows the copy cursor only when every dropped path ends in jpg, gif, bmp, pdf, png or
        /// .fh, comparing the last three characters in lower case; ".fh" includes the dot because
        /// the extension is two letters. One unsupported file rejects the whole drop.
        /// </summary>
        private void Window_DragEnter(object sender, DragEventArgs e)
        {
            try
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    foreach (string fileName in files)
                    {
                        var ext = fileName.Substring(fileName.Length - 3, 3).ToLower();
                        if (ext != "jpg" && ext != "gif" && ext != "bmp" && ext != "pdf" && ext != "png" && ext != ".fh")
                        {
                            e.Effects = DragDropEffects.None;
                            return;
                        }
                    }
                    e.Effects = DragDropEffects.Copy;
                }
                else
                    e.Effects = DragDropEffects.None;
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
        /// Adds each file whose last three characters are an image or pdf extension to the list and
        /// the previewer and adds its page count to _pageCount. .fh files are skipped here because
        /// CheckFiles has already replaced any that it could convert.
        /// </summary>
        private void AddFiles(string[] files)
        {
            foreach (string fileName in files)
            {
                var ext = fileName.Substring(fileName.Length - 3, 3).ToLower();
                if (ext == "jpg" || ext == "gif" || ext == "bmp" || ext == "pdf" || ext == "png")
                {
                    imageList.Items.Add(fileName);
                    _pageCount += _previewer.AddFile(fileName, ext == "pdf", imageGrid.ActualWidth, imageGrid.ActualHeight,
                        _curSong, _curSong.Pages, true);
                    // Selects the first item only when the list was empty before, so an existing
                    // selection is kept.
                    if (imageList.Items.Count == 1)
                        imageList.SelectedIndex = 0;
                    // The title is filled from the first file only when the user has not typed
                    // one.
                    if (titleText.Text.Length == 0)
                    {
                        ExtractSongName(fileName);
                    }
                }
            }
        }

        /// <summary>
        /// Validates the dropped files, adds them, then resets the page-range controls to cover the
        /// whole document.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            try
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // A null result means CheckFiles rejected the drop and has already told the user.
                files = CheckFiles(files);
                if (files == null)
                    return;

                AddFiles(files);

                pageText.Minimum = 1;

                // Temporary header; the ResetImages call at the end of this method rewrites it
                // with the 1-based page number.
                imageGroupBox.Header = "Preview:   " + _previewer.CurrentPage + " of " + _curSong.Pages;
                okButton.IsEnabled = imageList.Items.Count > 0 && titleText.Text.Length > 0 && albumText.Text.Length > 0 &&
                                     artistText.Text.Length > 0;
                // Guarded so startPageSlider_ValueChanged and endPageSlider_ValueChanged do not
                // recompute Pages from half-updated values.
                _ignoreChange = true;
                startPageSlider.Value = _curSong.StartingPage;
                startPageLabel.Value = _curSong.IsPdf ? _curSong.StartingPage + 1 : 1;
                // For a 5-page PDF: end slider maximum and value 4, start slider maximum 4, start
                // label maximum 5, end label maximum and value 5. For images both labels show 1.
                endPageSlider.Maximum = (_curSong.Pages > 0 ? _curSong.Pages - 1 : 0);
                endPageSlider.Value = endPageSlider.Maximum;
                startPageSlider.Maximum = endPageSlider.Value;
                startPageLabel.Maximum = (int)endPageSlider.Value + 1;
                endPageLabel.Maximum = (int)endPageSlider.Maximum + 1;
                endPageLabel.Value = _curSong.IsPdf ? (int)endPageSlider.Value + 1 : 1;
                _ignoreChange = false;

                e.Handled = true;
                ResetImages();
            }
            catch (Exception)
            {
                MessageBox.Show("Drag drop operation failed");
            }
        }

        /// <summary>
        /// Releases the previewer and stops the retrieval thread; errors are swallowed so Close
        /// still runs, and Window_Closed then frees the tablet request because _okClicked is false.
        /// </summary>
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_previewer != null)
                {
                    _previewer.DeleteSong();
                    _previewer.StopRendering(true);
                }

                _previewer = null;

                if (_retrievalThread != null && _retrievalThread.IsAlive)
                    _retrievalThread.Abort();
            }
            catch (Exception)
            {
            }
            Close();
        }

        /// <summary>
        /// Replaces each audio path with any received path that contains its file name, so
        /// "C:\Music\song.mp3" takes the tablet path ending in "song.mp3"; if several match, the
        /// last one wins. PathReceived is set even after an exception, which releases the wait loop
        /// in WaitForAudioPaths.
        /// </summary>
        public void OnTrackPaths(List<string> paths)
        {
            try
            {
                for (int i = 0; i < _curAudioFiles.Count; i++)
                {
                    var fileName = Path.GetFileName(_curAudioFiles[i]);
                    foreach (var path in paths)
                    {
                        if (path.Contains(fileName))
                            _curAudioFiles[i] = path;
                    }
                }
            }
            catch (Exception)
            {
            }
            PathReceived = true;
        }

        /// <summary>
        /// Hides the window and sends the tracks on a worker thread. The subfolder flag and
        /// title-based folder name are read here because WPF controls can only be read on the UI
        /// thread that owns them.
        /// </summary>
        protected void SendAudioTracks()
        {
            try
            {
                Hide();
                PathReceived = false;
                var path = "";
                if (cbCreateSubDirs.IsChecked == true)
                    path = FileUtils.PrepareFilename(titleText.Text.Trim());
                var thread = new Thread(WaitForAudioPaths);
                thread.Start(new object[] { cbCreateSubDirs.IsChecked == true, path });
            }
            catch (Exception)
            {
                MessageBox.Show("An error was encountered while adding or modifying song. Verify that the connection is still valid to the wireless network.", "Error Adding or Modifing Song", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Runs on the worker thread started by SendAudioTracks. After SendTracks succeeds it polls
        /// PathReceived every 100 ms; 600 polls, about one minute, count as failure. Every failure
        /// path shows the window again through the Dispatcher, and success calls okButton_Click on
        /// the UI thread to do the save.
        /// </summary>
        protected void WaitForAudioPaths(object arg)
        {
            var args = (object[])arg;
            bool createSubDirs = (bool)args[0];
            var folderPath = (string)args[1];

            TaskProgress prog = null;
            try
            {
                if (!_handler.SendTracks(_curAudioFiles, _localTracks, _trackStorage, createSubDirs, folderPath, this))
                {
                    MessageBox.Show("An error was encountered while adding or modifying song. Verify that the connection is still valid to the wireless network.", "Error Adding or Modifing Song", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    Dispatcher.Invoke(new Action(Show));
                    return;
                }

                // The task has a total of 1, so each exit path adds 1 to Progress to mark it
                // finished.
                prog = new TaskProgress("Audio Tracks Transferring...", 1, _handler.Owner, true);
                int counter = 0;
                while (!PathReceived)
                {
                    Thread.Sleep(100);
                    counter++;
                    if (counter == 600) //1 minute timeout
                    {
                        MessageBox.Show("An error was encountered while adding or modifying song. Verify that the connection is still valid to the wireless network.", "Error Adding or Modifing Song", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        Dispatcher.Invoke(new Action(Show));
                        prog.Progress += 1;
                        prog.IsFinished = true;
                        prog.DisplayedText = "Tablet Error";
                        prog.UpdateOwner();
                        return;
                    }
                }

                prog.Progress += 1;
                prog.IsFinished = true;
                prog.DisplayedText = "Track Transfer Complete";
                prog.UpdateOwner();

                // PathReceived is now true, so okButton_Click skips the audio branch this time and
                // saves instead of starting another send.
                Dispatcher.Invoke(new Action<object, RoutedEventArgs>(okButton_Click), new object[] { null, null });
            }
            catch (Exception)
            {
                MessageBox.Show("An error was encountered while adding or modifying song. Verify that the connection is still valid to the wireless network.", "Error Adding or Modifing Song", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Dispatcher.Invoke(new Action(Show));
                if (prog != null)
                {
                    prog.Progress += 1;
                    prog.IsFinished = true;
                    prog.DisplayedText = "Tablet Error";
                    prog.UpdateOwner();
                }
            }
        }

        /// <summary>
        /// Saves the song. Local audio tracks are sent first and this method returns until
        /// WaitForAudioPaths calls it again. Edits update the Songs row and rebuild the artist,
        /// book, genre, image, zoom, audio, link and annotation rows; adds and copies go through
        /// AddSong. Both paths then rewrite bookmarks, shut down the previewer and send the song to
        /// the tablet. Any exception shows an error and leaves the window open.
        /// </summary>
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only when some track is local and its tablet path has not arrived yet.
                bool sendingAudio = _localTracks.Contains(true);
                if (sendingAudio && !PathReceived)
                {
                    SendAudioTracks();
                    return;
                }

                // Trimming can leave an artist or book of only spaces empty; those are then stored
                // as "Unknown", so every song has both.
                titleText.Text = titleText.Text.Trim();
                artistText.Text = artistText.Text.Trim();
                albumText.Text = albumText.Text.Trim();
                tbCustom.Text = tbCustom.Text.Trim();

                if (artistText.Text.Length == 0)
                {
                    artistText.Text = "Unknown";
                }

                if (albumText.Text.Length == 0)
                {
                    albumText.Text = "Unknown";
                }

                // 1 takes the AndroidSDPath branch below and 2 the RemovablePath branch; 2 needs
                // both a reported removable path and the second storage item selected.
                int targetStorage = 1;
                if (_handler.RemovablePath.Length > 0 && cbStorage.SelectedIndex > 0)
                {
                    targetStorage = 2;
                }

                // Only filled when editing: images the original had that the working copy no
                // longer has. They are sent to DeleteImages after the save.
                List<string> imagesToDelete = new List<string>();
                if (_isEdit)
                {
                    foreach (var image in _originalSong.Images)
                    {
                        if (!_curSong.Images.Contains(image))
                            imagesToDelete.Add(image);
                    }

                    // Compared against the original before anything is changed, because the
                    // link-table fixes below depend on which names changed.
                    var artistNameChg = artistText.Text != _originalSong.Artist;
                    var bookNameChg = albumText.Text != _originalSong.Book;
                    var genreChg = genreCombo.Text != _originalSong.Genre;
                    // Writes the scalar fields straight from the controls; the artist, book and
                    // genre names here still need the link rows below to match.
                    _ldm.SendSQLCommand(
                        "UPDATE Songs SET Title = @title, Pages = @page, StartingPage = @startingPage, IsPdf = @isPdf, Artist = @artist, Book = @book, Genre = @genre, SourceType = @sourceType, Key = @key, Difficulty = @difficulty, Custom = @custom WHERE Id = @id", new[] { "@title", "@page", "@startingPage", "@isPdf", "@artist", "@book", "@genre", "@sourceType", "@key", "@difficulty", "@custom", "@id" },
                        titleText.Text, _curSong.Pages, _curSong.StartingPage, _curSong.IsPdf, artistText.Text, albumText.Text,
                        genreCombo.Text, sourceCombo.SelectedIndex, cbKey.SelectedIndex, cbDifficulty.SelectedIndex, tbCustom.Text,
                        _curSong.Id);
                    // Decides whether the main window re-sorts after the save.
                    bool titleChanged = _originalSong.Title != titleText.Text;

                    // Looked up by the old names before any link is removed.
                    var oldArtist = _ldm.FindArtist(_originalSong.Artist);
                    var oldBook = _ldm.FindBook(_originalSong.Book);
                    // Drops the old artist–book link only when no other song by the old artist is
                    // in the old book; if artist A also has song T in book B, the A–B link stays.
                    if (artistNameChg && oldArtist != null && oldBook != null)
                    {
                        bool isInArtistSong = false;
                        foreach (var s in oldArtist.Songs)
                        {
                            if (s != _originalSong && oldBook.Songs.Contains(s))
                            {
                                isInArtistSong = true;
                                break;
                            }
                        }
                        if (!isInArtistSong)
                        {
                            oldArtist.Books.Remove(oldBook);
                            _ldm.SendSQLCommand("DELETE FROM ArtistsBooks WHERE BookId = @bookId AND ArtistId = @artistId",
                                new[] { "@bookId", "@artistId" }, oldBook.Id, oldArtist.Id);
                        }
                    }

                    // Moves the song from its old book to the new one, deletes the old book once
                    // it has no songs, and finds or creates the new book. oldBook is then
                    // reassigned so the artist-book linking below uses the new book.
                    if (bookNameChg && oldBook != null)
                    {
                        oldBook.Songs.Remove(_originalSong);
                        // Removes every BookSongs row for this song, not just the one for the old
                        // book.
                        _ldm.SendSQLCommand("DELETE FROM BookSongs WHERE SongId = @id", new[] {"@id"}, _originalSong.Id);
                        if (oldBook.Songs.Count == 0)
                        {
                            _ldm.SendSQLCommand("DELETE FROM Books WHERE Id = @id", new[] {"@id"}, oldBook.Id);
                            _ldm.RemoveBook(oldBook, _originalSong.Book);
                        }

                        Book changed = _ldm.FindBook(albumText.Text);
                        if (changed != null)
                        {
                            changed.Songs.Add(_originalSong);
                            _ldm.SendSQLCommand("INSERT INTO BookSongs (BookId,SongId) VALUES (@bookId,@songId)",
                                new[] { "@bookId", "@songId" }, changed.Id, _originalSong.Id);
                        }
                        else
                        {
                            changed = _ldm.AddNewBook(albumText.Text, _originalSong);
                        }
                        oldBook = changed;
                    }

                    // Runs only when the old artist record was found: unlinks the song, deletes
                    // the artist once it has no songs, then links the song and the current book to
                    // the found or newly created artist.
                    if (artistNameChg)
                    {
                        if (oldArtist != null)
                        {
                            oldArtist.Songs.Remove(_originalSong);
                            _ldm.SendSQLCommand("DELETE FROM ArtistsSongs WHERE SongId = @songId", new[] {"@songId"},
                                _originalSong.Id);
                            if (oldArtist.Songs.Count == 0)
                            {
                                _ldm.SendSQLCommand("DELETE FROM Artists WHERE Id = @artistId", new[] {"@artistId"},
                                    oldArtist.Id);
                                _ldm.RemoveArtist(oldArtist, oldArtist.Name);
                            }

                            Artist changedArtist = _ldm.FindArtist(artistText.Text);
                            if (changedArtist != null)
                            {
                                changedArtist.Songs.Add(_originalSong);
                                _ldm.SendSQLCommand("INSERT INTO ArtistsSongs (ArtistId,SongId) VALUES (@artistId,@songId)",
                                    new[] {"@artistId", "@songId"}, changedArtist.Id, _originalSong.Id);
                                if (!changedArtist.Books.Contains(oldBook))
                                {
                                    changedArtist.Books.Add(oldBook);
                                    _ldm.SendSQLCommand("INSERT INTO ArtistsBooks (ArtistId,BookId) VALUES (@artistId,@bookId)",
                                        new[] {"@artistId", "@bookId"}, changedArtist.Id, oldBook.Id);
                                }
                            }
                            else
                            {
                                changedArtist = _ldm.AddNewArtist(artistText.Text, oldBook, _originalSong);
                            }
                        }
                    }
                    else if (oldArtist != null && !oldArtist.Books.Contains(oldBook))
                    {
                        oldArtist.Books.Add(oldBook);
                        _ldm.SendSQLCommand("INSERT INTO ArtistsBooks (ArtistId,BookId) VALUES (@artistId,@bookId)",
                            new[] {"@artistId", "@bookId"}, oldArtist.Id, oldBook.Id);
                    }

                    // Same pattern for genre: unlink from the old genre, delete it when empty,
                    // then link to the found or new genre; nothing changes if the old genre is not
                    // found.
                    if (genreChg)
                    {
                        Genre oldGenre = genreChg ? _ldm.FindGenre(_originalSong.Genre) : null;
                        if (oldGenre != null)
                        {
                            oldGenre.Songs.Remove(_originalSong);
                            _ldm.SendSQLCommand("DELETE FROM GenresSongs WHERE SongId = @songId", new[] {"@songId"},
                                _originalSong.Id);
                            if (oldGenre.Songs.Count == 0)
                            {
                                _ldm.SendSQLCommand("DELETE FROM Genres WHERE Id = @genreId", new[] { "@genreId" },
                                    oldGenre.Id);
                                _ldm.RemoveGenre(oldGenre, oldGenre.Type);
                            }

                            Genre newGenre = _ldm.FindGenre(genreCombo.Text);
                            if (newGenre != null)
                            {
                                newGenre.Songs.Add(_originalSong);
                                _ldm.SendSQLCommand("INSERT INTO GenresSongs (GenreId,SongId) VALUES (@genreId,@songId)",
                                    new[] {"@genreId", "@songId"}, newGenre.Id, _originalSong.Id);
                            }
                            else
                            {
                                newGenre = _ldm.AddNewGenre(genreCombo.Text, _originalSong);
                            }
                        }
                    }

                    // Each image not fetched from the tablet gets its tablet path: "_" plus the
                    // song Id goes before the extension, and the storage root and optional title
                    // subfolder go in front. With Id 42, no subfolder and AndroidSDPath "X",
                    // "C:\scores\page1.png" becomes "X/page1_42.png". The subfolder name is
                    // computed once, on the first image that needs it.
                    string subDirName = null;
                    bool createSubDirs = cbCreateSubDirs.IsChecked == true;

                    if (_curSong != null)
                    {
                        var extReverse = "_" + _curSong.Id;
                        for (int i = 0; i < _curSong.FromAndroid.Count; i++)
                        {
                            if (!_curSong.FromAndroid[i])
                            {
                                if (createSubDirs && subDirName == null)
                                    subDirName = FileUtils.PrepareFilename(titleText.Text.Trim());

                                var ext = Path.GetExtension(_curSong.Images[i]);
                                var filenameOnly = Path.GetFileNameWithoutExtension(_curSong.Images[i]);
                                if (targetStorage == 1)
                                {
                                    if (_handler.AndroidSDPath != null && _handler.AndroidSDPath.Length > 0)
                                        _curSong.Images[i] =
                                            createSubDirs
                                                ? _handler.AndroidSDPath + "/" + subDirName + "/" + filenameOnly +
                                                extReverse + ext
                                                : _handler.AndroidSDPath + "/" + filenameOnly + extReverse + ext;
                                    else
                                        _curSong.Images[i] = filenameOnly + extReverse + ext;
                                }
                                else if (targetStorage == 2)
                                {
                                    // Avoids a doubled slash when the removable path already ends
                                    // with one.
                                    if (!_handler.RemovablePath.EndsWith("/"))
                                        _curSong.Images[i] =
                                            createSubDirs
                                                ? _handler.RemovablePath + "/" + subDirName + "/" + filenameOnly +
                                                extReverse + ext
                                                : _handler.RemovablePath + "/" + filenameOnly + extReverse + ext;
                                    else
                                        _curSong.Images[i] =
                                            createSubDirs
                                                ? _handler.RemovablePath + subDirName + "/" + filenameOnly + extReverse + ext
                                                : _handler.RemovablePath + filenameOnly + extReverse + ext;
                                }
                                else
                                    _curSong.Images[i] = filenameOnly + extReverse + ext;
                            }
                        }
                    }

                    // Image rows are replaced wholesale so the table matches the list's current
                    // order and contents.
                    _ldm.SendSQLCommand("DELETE FROM Images WHERE SongId = @songId", new[] {"@songId"}, _originalSong.Id);

                    foreach (var image in _curSong.Images)
                    {
                        _ldm.SendSQLCommand("INSERT INTO Images (SongId,Image) VALUES (@songId, @image)",
                            new[] {"@songId", "@image"}, _curSong.Id, image);
                    }

                    // Zoom rows are rewritten with page numbers counted from 0 in list order.
                    _ldm.SendSQLCommand("DELETE FROM ZoomPerPage WHERE SongId = @songId", new[] {"@songId"},
                        _originalSong.Id);
                    int index = 0;
                    foreach (float zoom in _curSong.ZoomPerPage)
                    {
                        _ldm.SendSQLCommand("INSERT INTO ZoomPerPage (SongId,Page,Zoom) VALUES (@song,@page,@zoom)",
                            new[] {"@song", "@page", "@zoom"}, _originalSong.Id, index, zoom);
                        index++;
                    }

                    // Title i and file i are written as one row, so the two lists must stay the
                    // same length.
                    _ldm.SendSQLCommand("DELETE FROM Audios WHERE SongId = @songId", new[] {"@songId"}, _originalSong.Id);
                    for (int i = 0; i < _curAudioFiles.Count; i++)
                    {
                        _ldm.SendSQLCommand(
                            "INSERT INTO Audios (SongId,Title,File) VALUES (@song,@title,@file)",
                            new[] {"@song", "@title", "@file"}, _originalSong.Id, _curAudioTitles[i], _curAudioFiles[i]);
                    }

                    _ldm.SendSQLCommand("DELETE FROM Links WHERE SongId = @songId", new[] {"@songId"}, _originalSong.Id);
                    foreach (Link link in _curSong.Links)
                    {
                        _ldm.SendSQLCommand(
                            "INSERT INTO Links (SongId,StartPage,StartPointX,StartPointY,EndPage,EndPointX,EndPointY,Zoom,ZoomEnd,Version) VALUES (@songId,@startPage,@startX,@startY,@endPage,@endX,@endY,@zoomStart,@zoomEnd,@version)",
                            new[] { "@songId", "@startPage", "@startX", "@startY", "@endPage", "@endX", "@endY", "@zoomStart", "@zoomEnd", "@version" },
                            _curSong.Id, link.StartPage, link.StartX, link.StartY, link.EndPage, link.EndX, link.EndY,
                            link.ZoomStart, link.ZoomEnd, link.Version);
                    }

                    // Annotation groups the original has but the working copy does not are removed
                    // from the base, path and the three type-specific tables.
                    foreach (AnnotationGroupList annList in _originalSong.Annotations)
                    {
                        if (!_curSong.Annotations.Contains(annList))
                        {
                            foreach (List<Annotation> list in annList.Groups)
                            {
                                foreach (Annotation ann in list)
                                {
                                    _ldm.SendSQLCommand("DELETE FROM AnnotationPath WHERE AnnotationId = @annId",
                                        new[] { "@annId" }, ann.Id);
                                    _ldm.SendSQLCommand("DELETE FROM AnnotationsBase WHERE Id = @annId", new[] { "@annId" }, ann.Id);
                                    _ldm.SendSQLCommand("DELETE FROM DrawAnnotations WHERE BaseId = @baseId", new[] { "@baseId" }, ann.Id);
                                    _ldm.SendSQLCommand("DELETE FROM StampAnnotations WHERE BaseId = @baseId", new[] { "@baseId" }, ann.Id);
                                    _ldm.SendSQLCommand("DELETE FROM TextAnnotations WHERE BaseId = @baseId", new[] { "@baseId" }, ann.Id);
                                }
                            }
                        }
                    }

                    // Page numbers come from the order of groups across all annotation lists;
                    // lists with 2 and 1 groups give pages 0, 1 and 2.
                    index = 0;
                    foreach (AnnotationGroupList annList in _curSong.Annotations)
                    {
                        foreach (List<Annotation> list in annList.Groups)
                        {
                            foreach (Annotation ann in list)
                            {
                                _ldm.SendSQLCommand("UPDATE AnnotationsBase SET Page = @pageNum WHERE Id = @annId",
                                    new[] { "@pageNum", "@annId" }, index, ann.Id);
                            }

                            index++;
                        }
                    }

                    // Form values go into the working copy, which is then cloned into the original
                    // so the library's existing object shows the edit, and _curSong now points at
                    // that object.
                    _curSong.Title = titleText.Text;
                    _curSong.Artist = artistText.Text;
                    _curSong.Book = albumText.Text;
                    _curSong.Genre = genreCombo.Text;
                    _curSong.Source = (Song.SourceType)sourceCombo.SelectedIndex;
                    _curSong.AudioTitles = _curAudioTitles;
                    _curSong.AudioFiles = _curAudioFiles;
                    _curSong.SongKey = (Song.Key)cbKey.SelectedIndex;
                    _curSong.Difficulty = cbDifficulty.SelectedIndex;
                    _curSong.Custom = tbCustom.Text;
                    _originalSong.Clone(_curSong);
                    _curSong = _originalSong;

                    _ldm.FlushChanges();

                    if (titleChanged)
                        _owner.Sort();
                }
                else
                {
                    List<bool> fromAndroid = _curSong == null ? null : _curSong.FromAndroid;
                    List<string> localImages = _curSong == null ? null : _curSong.LocalImages;
                    var oldBookmarks = _curSong.Bookmarks;
                    var newSong = _ldm.AddSong(titleText.Text, albumText.Text, artistText.Text, _curSong.Pages,
                        _curSong.StartingPage, _curSong.IsPdf, _curSong.Images, genreCombo.Text, sourceCombo.SelectedIndex,
                        _curAudioTitles, _curAudioFiles, _curSong.ZoomPerPage, cbKey.SelectedIndex, cbDifficulty.SelectedIndex, tbCustom.Text,
                        targetStorage, _handler.AndroidSDPath, _handler.RemovablePath, _curSong.Password,
                        cbCreateSubDirs.IsChecked == true, _isCopy);
                    if (newSong == null)
                    {
                        MessageBox.Show("An error was encountered while adding or modifying song. Verify that the connection is still valid to the wireless network.", "Error Adding or Modifing Song", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }
                    _curSong = newSong;
                    _curSong.Bookmarks = oldBookmarks;

                    if (fromAndroid != null)
                        _curSong.FromAndroid = fromAndroid;
                    if (localImages != null)
                        _curSong.LocalImages = localImages;

                    if (_addDel != null)
                        _addDel(_curSong);
                }

                // Bookmarks are deleted and written again for _curSong's Id, which after an add or
                // copy is the new song's Id. The list is copied first so the loop does not
                // enumerate the list it has just cleared.
                _ldm.SendSQLCommand("DELETE FROM Bookmarks WHERE SongId = @id", new[] { "@id" }, _curSong.Id);
                var tempList = new List<Bookmark>();
                foreach (var bookmark in _curSong.Bookmarks)
                {
                    tempList.Add(bookmark);
                }
                _curSong.Bookmarks.Clear();
                foreach (var bookmark in tempList)
                {
                    int dummyId = -1;
                    _ldm.AddBookmark(_curSong, bookmark.Name, bookmark.PageNum, ref dummyId, false);
                }

                // The previewer and retrieval thread are shut down before the song is sent.
                if (_curSong != null)
                {
                    _previewer.DeleteSong();
                    _previewer.StopRendering(true);
                    _previewer = null;
                    if (_retrievalThread != null && _retrievalThread.IsAlive)
                        _retrievalThread.Abort();
                }
                // _okClicked is set only after the send so Window_Closed frees the request only
                // when this path did not finish.
                _handler.FreeRequest(_curSong);
                if (imagesToDelete.Count > 0)
                    _handler.DeleteImages(imagesToDelete);
                _handler.SendSong(_curSong, targetStorage, _convertedImagesToDelete);
                _okClicked = true;
                _ldm.FlushChanges();
            }
            catch (Exception)
            {
                MessageBox.Show("An error was encountered while adding or modifying song. Verify that the connection is still valid to the wireless network.", "Error Adding or Modifing Song", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            Close();
        }

        /// <summary>
        /// Lets the user pick image, PDF or .fh files, validates them with CheckFiles, adds them to
        /// the list and previewer, and then resets the page-range controls to the whole document as
        /// a drop does.
        /// </summary>
        private void addImageButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ofd = new OpenFileDialog();
                ofd.Filter = "Image or PDF Files (*.png, *.jpg, *.bmp, *.gif, *.pdf, *.fh)|*.png;*.jpg;*.bmp;*.gif;*.pdf;*.fh";
                ofd.DereferenceLinks = true;
                ofd.Multiselect = true;
                ofd.RestoreDirectory = true;
                ofd.ValidateNames = true;
                ofd.ReadOnlyChecked = true;
                if (ofd.ShowDialog() == true)
                {
                    var files = CheckFiles(ofd.FileNames);
                    if (files == null) //error occurred, do not load the files
                        return;

                    foreach (string fileName in files)
                    {
                        imageList.Items.Add(fileName);
                        _pageCount += _previewer.AddFile(fileName, fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase),
                            imageGrid.ActualWidth, imageGrid.ActualHeight, _curSong, _curSong.Pages, true);
                    }

                    // The title is filled from the first chosen file only when the field is empty.
                    if (titleText.Text.Length == 0)
                    {
                        ExtractSongName(files[0]);
                    }
                    if (imageList.SelectedIndex == -1)
                        imageList.SelectedIndex = 0;

                    _ignoreChange = true;
                    pageText.Minimum = 1;
                    startPageSlider.Value = _curSong.StartingPage;
                    startPageLabel.Value = _curSong.IsPdf ? _curSong.StartingPage + 1 : 1;
                    endPageSlider.Maximum = (_curSong.Pages > 0 ? _curSong.Pages - 1 : 0);
                    endPageSlider.Value = endPageSlider.Maximum;
                    startPageSlider.Maximum = endPageSlider.Value;
                    startPageLabel.Maximum = (int)endPageSlider.Value + 1;
                    endPageLabel.Maximum = (int)endPageSlider.Maximum + 1;
                    endPageLabel.Value = _curSong.IsPdf ? (int)endPageSlider.Value + 1 : 1;
                    _ignoreChange = false;
                    ResetImages();
                }
                else
                {
                    //ensures the enter key press won't mess anything up
                    imageList.Focus();
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Error adding file. Please contact Cynonix if this continues at support@cynonix.example");
            }
        }

        /// <summary>
        /// Enforces one PDF per song and no mixing of PDFs with images, and expands each .fh file
        /// into its converted images. Returns null when the batch is rejected, after telling the
        /// user. Choosing [a.pdf, b.pdf] for an empty song returns [a.pdf]; [a.png, b.pdf] returns
        /// null.
        /// </summary>
        private string[] CheckFiles(string[] files)
        {
            // Starts from the song's existing first image so a PDF already in the song counts.
            bool hasPdf = _curSong.Images.Count > 0 && _curSong.Images[0].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
            for (int i = 0; i < files.Length; i++)
            {
                var fileName = files[i];
                var file = Path.GetFileName(fileName);
                if (fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    if (hasPdf)
                    {
                        MessageBox.Show(
                            "Only one pdf file is allowed per song. All other files will be ignored. Either use setlists to chain together multiple pdfs, or convert the pdfs to image files.",
                            "Only One Pdf Allowed", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                        // With no images in the song, hasPdf can only have come from a PDF earlier
                        // in this batch, and the check below only lets that be index 0, so
                        // files[0] is that PDF.
                        if (_curSong.Images.Count == 0)
                        {
                            var firstFile = files[0];
                            files = new string[1];
                            files[0] = firstFile;
                            return files;
                        }

                        return null;
                    }
                    hasPdf = true;
                    // A PDF must be the first file of the batch and the song must have no pages
                    // yet.
                    if (i != 0 || _curSong.Images.Count > 0)
                    {
                        MessageBox.Show("You cannot mix and match image files and pdfs at this time.",
                            "Cannot Mix Pdfs and Image Files", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }
                }
                else
                {
                    if (hasPdf)
                    {
                        MessageBox.Show("You cannot mix and match image files and pdfs at this time.",
                            "Cannot Mix Pdfs and Image Files", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return null;
                    }

                    // A converted .fh file is spliced in its place: with [x.png, y.fh, z.png] and
                    // two converted pages the array becomes [x.png, y1, y2, z.png]. i is
                    // decremented so the loop checks the first converted file at the same index.
                    if (fileName.EndsWith(".fh", StringComparison.OrdinalIgnoreCase))
                    {
                        var convertedFiles = FileUtils.ConvertFreehandFile(fileName);
                        if (convertedFiles.Count > 0)
                        {
                            var conv = convertedFiles.ToArray();
                            var newArr = new string[files.Length - 1 + conv.Length];
                            Array.Copy(files, newArr, i);
                            Array.Copy(conv, 0, newArr, i, conv.Length);
                            Array.Copy(files, i + 1, newArr, i + conv.Length, files.Length - i - 1);
                            i--;
                            files = newArr;
                        }
                        else
                            MessageBox.Show("Unable to convert freehand file: " + fileName + ".");
                    }
                }
            }

            return files;
        }

        /// <summary>
        /// ResetImages disables the delete button when nothing is selected.
        /// </summary>
        private void deleteImageButton_Click(object sender, RoutedEventArgs e)
        {
            int index = imageList.SelectedIndex;
            DeleteImage(index);
        }

        /// <summary>
        /// Removes one page: a PDF's range is reset to the first page, the previewer drops the
        /// bitmap and its zoom, the page bounds shrink, and a neighbouring item is selected. The
        /// last remaining image also removes a grid child and disables OK.
        /// </summary>
        protected void DeleteImage(int index)
        {
            try
            {
                if (_curSong.IsPdf)
                {
                    startPageSlider.Value = 0;
                    endPageSlider.Value = 0;
                    startPageLabel.Value = 1;
                    endPageLabel.Value = 1;
                }
                _previewer.DeleteBitmap(_curSong, index, _curSong.ZoomPerPage[index], _annotationsIdsToDelete);
                pageSlider.Maximum = _curSong.Pages - 1;
                pageText.Minimum = _curSong.Pages > 0 ? 1 : 0;
                pageText.Maximum = _curSong.Pages;

                // Removes the selected item from the list, while the previewer removed the item at
                // index.
                imageList.Items.Remove(imageList.SelectedItem);
                if (imageList.Items.Count != 0)
                {
                    bool changed = false;
                    // The item after the deleted one takes its index; deleting the last of three
                    // items selects index 1 instead.
                    if (index < imageList.Items.Count)
                    {
                        changed = _previewer.CurrentPage == index;
                        imageList.SelectedIndex = index;
                    }
                    else
                    {
                        changed = _previewer.CurrentPage == index - 1;
                        imageList.SelectedIndex = index - 1;
                    }

                    // The preview is reset only when the previewer's current page is the newly
                    // selected index.
                    if (changed)
                        ResetImages();
                }
                else
                {
                    if (imageGrid.Children.Count > 1)
                    {
                        // Removes the grid child just before the last one.
                        imageGrid.Children.RemoveAt(imageGrid.Children.Count - 2);
                        okButton.IsEnabled = false;
                    }
                    ResetImages();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error deleting image: " + ex.ToString());
            }
        }

        /// <summary>
        /// Moves the selected image one place earlier in both the list and the previewer.
        /// _ignoreSelChange keeps the Remove and Insert from navigating the previewer, and
        /// ResetImages disables this button at index 0.
        /// </summary>
        private void moveImageUpButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _ignoreSelChange = true;
                var item = imageList.SelectedItem;
                var index = imageList.SelectedIndex;
                imageList.Items.Remove(item);
                imageList.Items.Insert(index - 1, item);
                imageList.SelectedIndex = index - 1;
                _previewer.SwapImages(index - 1, index, index - 1);
                pageSlider.Value = _previewer.CurrentPage;
                ResetImages();
                _ignoreSelChange = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error moving image: " + ex.ToString());
            }
        }

        /// <summary>
        /// Mirror of the move-up handler; ResetImages disables this button on the last item.
        /// </summary>
        private void moveImageDownButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _ignoreSelChange = true;
                var item = imageList.SelectedItem;
                var index = imageList.SelectedIndex;
                imageList.Items.Remove(item);
                imageList.Items.Insert(index + 1, item);
                imageList.SelectedIndex = index + 1;
                _previewer.SwapImages(index, index + 1, index + 1);
                pageSlider.Value = _previewer.CurrentPage;
                ResetImages();
                _ignoreSelChange = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error moving image: " + ex.ToString());
            }
        }

        /// <summary>
        /// With nothing selected it only shows the prompt; otherwise it goes to the page with the
        /// list's index in set-list song 0, the only song given to InitializeSetList.
        /// </summary>
        private void imageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (imageList.SelectedItem == null)
            {
                imageLoadingText.Text = "Add an image or pdf file";
                return;
            }
            try
            {
                if (!_ignoreSelChange)
                {
                    _previewer.GotoPage(0, imageList.SelectedIndex, false);
                    pageSlider.Value = imageList.SelectedIndex;
                    ResetImages();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Brings every control in line with the current selection and song. The PDF range controls
        /// are enabled only for a PDF with pages loaded. With no selection everything is disabled
        /// and zeroed; otherwise the move buttons depend on position, zoom comes from the current
        /// page's ZoomPerPage entry (100 if there are none), and OK needs at least one item plus a
        /// title, artist and book.
        /// </summary>
        protected void ResetImages()
        {
            try
            {

                imageList.Focus();

                startPageSlider.IsEnabled = _curSong != null && _pageCount > 0 ? _curSong.IsPdf : false;
                endPageSlider.IsEnabled = _curSong != null && _pageCount > 0 ? _curSong.IsPdf : false;
                startPageLabel.IsEnabled = _curSong != null && _pageCount > 0 ? _curSong.IsPdf : false;
                endPageLabel.IsEnabled = _curSong != null && _pageCount > 0 ? _curSong.IsPdf : false;
                if (imageList.SelectedItem == null)
                {
                    outlineRect.Visibility = Visibility.Hidden;
                    resizeButton.IsEnabled = false;
                    moveImageUpButton.IsEnabled = false;
                    moveImageDownButton.IsEnabled = false;
                    deleteImageButton.IsEnabled = false;
                    resizeButton.Opacity = .25;
                    moveImageUpButton.Opacity = .25;
                    moveImageDownButton.Opacity = .25;
                    deleteImageButton.Opacity = .25;
                    zoomSlider.Value = 100;
                    zoomSlider.IsEnabled = false;

                    imageGroupBox.Header = "Preview: None selected";

                    pageSlider.IsEnabled = false;
                    pageText.Value = 0;
                    pageTextEnd.Text = "/  " + 0;

                    return;
                }

                outlineRect.Visibility = Visibility.Visible;

                pageSlider.IsEnabled = true;

                moveImageDownButton.IsEnabled = imageList.SelectedIndex < imageList.Items.Count - 1;
                moveImageDownButton.Opacity = moveImageDownButton.IsEnabled ? 1 : .25;
                moveImageUpButton.IsEnabled = imageList.SelectedIndex > 0;
                moveImageUpButton.Opacity = moveImageUpButton.IsEnabled ? 1 : .25;

                deleteImageButton.IsEnabled = true;
                deleteImageButton.Opacity = 1;

                resizeButton.IsEnabled = true;
                resizeButton.Opacity = 1;

                zoomSlider.IsEnabled = true;

                // Guarded so pageText_ValueChanged and zoomText_ValueChanged do not navigate or
                // write zoom while these values are being set.
                _ignoreChange = true;
                pageSlider.Maximum = _curSong.Pages - 1;
                pageText.Maximum = _curSong.Pages;
                zoomSlider.Value = _previewer.CurrentPage >= 0 && _curSong.ZoomPerPage.Count > 0 ? _curSong.ZoomPerPage[_previewer.CurrentPage] : 100;
                zoomText.Value = (int)zoomSlider.Value;
                okButton.IsEnabled = imageList.Items.Count > 0 && titleText.Text.Length > 0 && artistText.Text.Length > 0 &&
                                     albumText.Text.Length > 0;
                pageText.Value = _previewer.CurrentPage + 1;
                pageTextEnd.Text = "/  " + _curSong.Pages;
                _ignoreChange = false;

                imageGroupBox.Header = "Preview:   " + (_previewer.CurrentPage + 1) + " of " + _curSong.Pages;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error encountered. Please report this to support@cynonix.example: " + ex.ToString());
            }
        }

        /// <summary>
        /// Renders the current page at the primary screen's full size with its stored zoom and
        /// opens it in an ImagePreview dialog; the last argument is true for items that are not
        /// PDFs. A null render means the page is not loaded yet.
        /// </summary>
        private void resizeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var zoom = _curSong.ZoomPerPage[_previewer.CurrentPage];
                var unscaledImg = _previewer.GetImage(0, _previewer.CurrentPage, (int)SystemParameters.FullPrimaryScreenWidth, (int)SystemParameters.FullPrimaryScreenHeight, zoom);
                if (unscaledImg == null)
                {
                    MessageBox.Show("No image has been loaded for the currently selected file and page. Please wait until it finishes loading and try again", "Image Not Loaded Yet", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                var crop = new ImagePreview(unscaledImg, zoom, !imageList.SelectedItem.ToString()
                    .EndsWith(".pdf", StringComparison.OrdinalIgnoreCase));
                crop.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The same OK rule used elsewhere: at least one image and non-empty title, book and
        /// artist.
        /// </summary>
        private void titleText_TextChanged(object sender, TextChangedEventArgs e)
        {
            okButton.IsEnabled = imageList.Items.Count > 0 && titleText.Text.Length > 0 && albumText.Text.Length > 0 &&
                                 artistText.Text.Length > 0;
        }

        private void titleText_GotFocus(object sender, RoutedEventArgs e)
        {
            titleText.SelectAll();
        }

        /// <summary>
        /// The editable ComboBox keeps its text in the template part named "PART_EditableTextBox",
        /// so that inner TextBox is found and its text selected on focus.
        /// </summary>
        private void artistText_GotFocus(object sender, RoutedEventArgs e)
        {
            var temp = UIChildFinder.FindChild(artistText, "PART_EditableTextBox", typeof(TextBox)) as TextBox;
            if (temp == null)
                return;

            temp.SelectAll();
        }

        private void albumText_GotFocus(object sender, RoutedEventArgs e)
        {
            var temp = UIChildFinder.FindChild(albumText, "PART_EditableTextBox", typeof(TextBox)) as TextBox;
            if (temp == null)
                return;

            temp.SelectAll();
        }

        /// <summary>
        /// Returns the entered password and sets savePass from the dialog, or returns null on
        /// cancel and leaves savePass unchanged.
        /// </summary>
        public string AskForPassword(string file, string password, ref bool savePass)
        {
            var pwDialog = new PasswordRequestDialog(file, password) {Owner = _owner};
            if (pwDialog.ShowDialog() == true)
            {
                savePass = pwDialog.SavePassword;
                return pwDialog.Password;
            }

            return null;
        }

        /// <summary>
        /// Stores the slider's percentage as the current page's zoom, when that page has an entry,
        /// and moves the previewer's zoom rectangle. zoomText is updated under _ignoreChange so
        /// zoomText_ValueChanged does not write the value back; the null checks cover calls made
        /// while InitializeComponent is still setting initial values.
        /// </summary>
        private void zoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var newValue = e.NewValue / 100;
            if (_previewer != null)
            {
                if (_curSong != null && _previewer.CurrentPage < _curSong.ZoomPerPage.Count)
                    _curSong.ZoomPerPage[_previewer.CurrentPage] = (float)zoomSlider.Value;
                _previewer.AdjustZoomRect(newValue * 100);
            }

            if (zoomText != null)
            {
                _ignoreChange = true;
                zoomText.Value = (int)zoomSlider.Value;
                _ignoreChange = false;
            }
        }

        /// <summary>
        /// Combines the built-in genres with the library's custom ones, sorts them and replaces the
        /// combo's items; a name in both lists appears twice.
        /// </summary>
        public void LoadCustomGenres()
        {
            try
            {
                var genres = new List<string>();
                genres.AddRange(MainWindow.GenreList);
                foreach (var genre in _ldm.CustomGenres)
                {
                    genres.Add(genre.Name);
                }

                genres.Sort();
                genreCombo.Items.Clear();
                foreach (var genre in genres)
                {
                    genreCombo.Items.Add(genre);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error loading custom genres: " + e);
            }
        }

        /// <summary>
        /// Main setup, run once layout has sized the grid: canvas size, genres, defaults for new
        /// songs, a fresh previewer, SD-card check, loading of the given files or the existing
        /// song's pages, page controls, combos, the PDF range, and the removable storage option.
        /// Each step has its own try block so one failure does not stop the rest.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SetupPreviewCanvas();
            try
            {
                LoadCustomGenres();
            }
            catch (Exception)
            {
            }

            //set default settings for combo boxes
            try
            {
                cbCreateSubDirs.IsChecked = _prefs._defaultCreateSubDirs;
                // Defaults apply only to new songs; edits and copies take their values from the
                // song below.
                if (!_isEdit && !_isCopy)
                {
                    sourceCombo.SelectedIndex = (int)_prefs._defaultSource;
                    artistText.Text = _prefs._defaultArtist;
                    albumText.Text = _prefs._defaultAlbum;
                    tbCustom.Text = _prefs._defaultCustom;
                    cbKey.SelectedIndex = _prefs._defaultKey;
                    cbDifficulty.SelectedIndex = _prefs._defaultDifficulty;
                    genreCombo.SelectedItem = _prefs._defaultGenre;
                    // Falls back to "Instrumental" when the saved default genre is not among the
                    // items.
                    if (genreCombo.SelectedIndex < 0)
                        genreCombo.SelectedItem = "Instrumental";
                    cbAddAfter.IsChecked = _prefs._defaultAddAfterConvert;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Created here rather than in the constructors so it gets the grid's laid-out
                // size; the flag passed is true for edit and copy.
                _previewer = new ImagePreviewer(this, imageGrid.ActualWidth, imageGrid.ActualHeight,
                    outlineRect, imageGrid, imageGrid.Children.Count + 1, false, _isEdit || _isCopy, true);
                _previewer.InitializeSetList(new[] { _curSong }, false);
            }
            catch (Exception)
            {
            }

            try
            {
                // Asks for the SD card only when no path is known yet.
                if (_handler.AndroidSDPath.Length == 0)
                    _handler.CheckForSDCard();
            }
            catch (Exception)
            {
            }

            _pageCount = 0;

            if (_filesToLoad != null || _originalSong != null)
            {
                if (_filesToLoad != null)
                {
                    // The first file decides PDF or image mode for all of them.
                    _usingPdfs = _filesToLoad[0].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

                    for (int i = 0; i < _filesToLoad.Count; i++)
                    {
                        var file = _filesToLoad[i];
                        imageList.Items.Add(file);

                        try
                        {
                            _pageCount += _previewer.AddFile(file, _usingPdfs, imageGrid.ActualWidth, imageGrid.ActualHeight, _curSong, _curSong.Pages, true);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // A negative total from the previewer closes the window; exceptions from
                    // single files are ignored and do not count.
                    if (_pageCount < 0)
                    {
                        Close();
                        return;
                    }

                    try
                    {
                        ExtractSongName(_filesToLoad[0]);
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (_isEdit || _isCopy)
                {
                    try
                    {
                        _previewer.InitializeSetList(new[] {_curSong}, false);
                    }
                    catch (Exception)
                    {
                    }

                    // The list shows names without the Id marker the tablet added: "42_" is
                    // removed if present, otherwise "_42", so "page1_42.png" is shown as
                    // "page1.png". Replace removes every occurrence, not just one.
                    string extBase = _curSong.Id + "_";
                    string extReverse = "_" + _curSong.Id;
                    int index;
                    foreach (var image in _curSong.Images)
                    {
                        index = image.IndexOf(extBase);
                        if (index >= 0)
                            imageList.Items.Add(image.Replace(extBase, ""));
                        else
                            imageList.Items.Add(image.Replace(extReverse, ""));
                    }
                    {
                        try
                        {
                            sourceCombo.SelectedIndex = (int)_curSong.Source;
                            cbKey.SelectedIndex = (int)_curSong.SongKey;
                            cbDifficulty.SelectedIndex = _curSong.Difficulty;
                            titleText.Text = _curSong.Title;
                            genreCombo.SelectedItem = _curSong.Genre;
                            artistText.Text = _curSong.Artist;
                            albumText.Text = _curSong.Book;
                            tbCustom.Text = _curSong.Custom;
                            _curAudioFiles = _curSong.AudioFiles;
                            _curAudioTitles = _curSong.AudioTitles;

                            _usingPdfs = _curSong.Images[0].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

                            // Only the first three images are handed to the previewer here, each
                            // from its local copy and at its own index.
                            for (int i = 0; i < _curSong.Images.Count && i < 3; i++)
                            {
                                try
                                {
                                    _pageCount += _previewer.AddFile(_curSong.GetLocalImage(i), _usingPdfs,
                                    imageGrid.ActualWidth, imageGrid.ActualHeight, _curSong, i, false);
                                }
                                catch (Exception)
                                {
                                }
                            }

                            okButton.IsEnabled = imageList.Items.Count > 0 && titleText.Text.Length > 0 &&
                                 albumText.Text.Length > 0 &&
                                 artistText.Text.Length > 0;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                try
                {
                    pageText.Minimum = 1;
                    pageSlider.Maximum = _curSong.Pages - 1;
                    pageText.Maximum = _curSong.Pages;
                    imageGroupBox.Header = "Preview:   " + (_previewer.CurrentPage + 1) + " of " + _curSong.Pages;
                    imageList.SelectedIndex = 0;
                }
                catch (Exception)
                {
                    
                }
            }

            try
            {
                InitializeCombos();
                ResetImages();

                _ignoreChange = true;
                // For a new 10-page document: end slider maximum and value 9, start slider maximum
                // 9, end label maximum 10. A range of 0 still gets an end-label maximum of 1.
                endPageSlider.Maximum = (_curSong.Pages > 0 ? _pageCount - 1 : 0);
                endPageSlider.Value = endPageSlider.Maximum;
                startPageSlider.Maximum = endPageSlider.Value;
                startPageSlider.Value = _curSong.StartingPage;
                startPageLabel.Value = _curSong.IsPdf ? _curSong.StartingPage + 1 : 1;
                endPageLabel.Maximum = endPageSlider.Maximum == 0 ? 1 : (int)endPageSlider.Maximum + 1;
                // Images show the total page count in the end label because they have no range.
                endPageLabel.Value = _curSong.IsPdf ? (int)endPageSlider.Value + 1 : _curSong.Pages;
                _ignoreChange = false;

                if (_handler.RemovablePath.Length > 0)
                {
                    cbStorage.Items.Add(RemovableString);
                    // The removable option is preselected for new songs when it is the default
                    // storage, and for existing songs whose first image path contains the
                    // removable path.
                    if ((!_isEdit && !_isCopy && _prefs._defaultStorageLocation == 2) || ((_isEdit || _isCopy) && _curSong.Images[0].Contains(_handler.RemovablePath)))
                    {
                        cbStorage.SelectedIndex = 1;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows the slider's 0-based page as 1-based text without navigating; navigation waits for
        /// the mouse release.
        /// </summary>
        private void pageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            pageText.Value = (int)pageSlider.Value + 1;
            pageTextEnd.Text = "/  " + _curSong.Pages;
        }

        /// <summary>
        /// On release, the page plus StartingPage is mapped to its image index, the list is synced
        /// without firing its navigation, and the previewer goes to the page.
        /// </summary>
        private void pageSlider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var index = _curSong.GetImageIndex((int)pageSlider.Value + _curSong.StartingPage);
            if (index != imageList.SelectedIndex)
            {
                _ignoreSelChange = true;
                imageList.SelectedIndex = index;
                _ignoreSelChange = false;
            }
            _previewer.GotoPage(0, (int)pageSlider.Value, false);
            ResetImages();
        }

        /// <summary>
        /// Moving the start of a PDF range recomputes Pages as end − start + 1; start 2 and end 6
        /// give StartingPage 2, Pages 5 and labels 3 and 7. Rendered pages are cleared because page
        /// indexes shift with the new start.
        /// </summary>
        private void startPageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_ignoreChange)
                return;

            if (_curSong.IsPdf)
            {
                _previewer.ClearRenderedList();
                _ignoreChange = true;
                endPageSlider.Minimum = (int)startPageSlider.Value;
                endPageLabel.Minimum = (int)startPageSlider.Value + 1;
                endPageLabel.Value = (int)endPageSlider.Value + 1;
                _curSong.StartingPage = (int)startPageSlider.Value;
                _curSong.Pages = (int)endPageSlider.Value - _curSong.StartingPage + 1;
                pageSlider.Maximum = _curSong.Pages - 1;
                pageText.Maximum = _curSong.Pages;
                startPageLabel.Value = _curSong.StartingPage + 1;
                pageText.Value = (int)pageSlider.Value + 1;
                pageTextEnd.Text = "/  " + _curSong.Pages;
                _ignoreChange = false;
                _previewer.GotoPage(0, (int)pageSlider.Value, true);
            }
        }

        /// <summary>
        /// Same as the start handler for the other end: with StartingPage 2 and end 8, Pages
        /// becomes 7, and the start slider can no longer go past 8.
        /// </summary>
        private void endPageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_ignoreChange)
                return;

            if (_curSong.IsPdf)
            {
                _previewer.ClearRenderedList();
                _ignoreChange = true;
                startPageSlider.Maximum = endPageSlider.Value;
                startPageLabel.Value = (int)startPageSlider.Value + 1;
                startPageLabel.Maximum = (int)endPageSlider.Value + 1;
                _curSong.Pages = ((int)endPageSlider.Value - _curSong.StartingPage + 1);
                pageSlider.Maximum = _curSong.Pages - 1;
                pageText.Maximum = _curSong.Pages;
                endPageLabel.Value = (int)endPageSlider.Value + 1;
                pageText.Value = (int)pageSlider.Value + 1;
                pageTextEnd.Text = "/  " + _curSong.Pages;
                _ignoreChange = false;
                _previewer.GotoPage(0, (int)pageSlider.Value, true);
            }
        }

        /// <summary>
        /// Transfers can finish off the UI thread, so the work is queued on the slider's
        /// Dispatcher.
        /// </summary>
        public void OnImageTransferred(Song song, int index)
        {
            pageSlider.Dispatcher.BeginInvoke(new Action<Song, int>(InternalImageTransferred), song, index);
        }

        /// <summary>
        /// Reacts only to the song being edited and only when the transferred image is the one
        /// shown. It reloads that image, takes its page count and rebuilds the range from
        /// StartingPage and Pages: a 12-page PDF with StartingPage 3 and Pages 4 gives end maximum
        /// 11 and value 6, start maximum 6 and value 3, and labels 12, 7, 7 and 4.
        /// </summary>
        protected void InternalImageTransferred(Song song, int index)
        {
            try
            {
                if (_curSong == song)
                {
                    if (_curSong.IsPdf)
                        imageLoadingText.Text = "Loading page...";
                    var imageIndex = _curSong.GetImageIndex((int)pageSlider.Value);
                    if (imageIndex == index && _previewer != null)
                    {
                        _pageCount = _previewer.ReloadCurrentImage(Settings._previewImages);
                        _ignoreChange = true;
                        startPageSlider.IsEnabled = true;

                        endPageSlider.IsEnabled = true;
                        startPageLabel.IsEnabled = true;
                        endPageLabel.IsEnabled = true;
                        endPageSlider.Maximum = _pageCount - 1;
                        endPageSlider.Value = _curSong.StartingPage + _curSong.Pages - 1;
                        startPageSlider.Maximum = endPageSlider.Value;
                        startPageSlider.Value = _curSong.StartingPage;
                        endPageLabel.Maximum = (int)endPageSlider.Maximum + 1;
                        startPageLabel.Maximum = (int)startPageSlider.Maximum + 1;
                        endPageLabel.Value = (int)endPageSlider.Value + 1;
                        startPageLabel.Value = (int)startPageSlider.Value + 1;

                        _ignoreChange = false;
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Opens the PDF conversion dialog and, if "add after" is checked, appends the converted
        /// images. When the song already holds a PDF, Yes removes it and passes its name to the
        /// dialog, No converts without adding, and Cancel stops.
        /// </summary>
        private void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            bool addAfter = cbAddAfter.IsChecked == true;
            string deletedPdf = null;
            if(cbAddAfter.IsChecked == true && _curSong.Images.Count > 0 && _curSong.Images[0].EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                var result = MessageBox.Show("A pdf has already been added, so no other files can be added unless the pdf is removed. Conversion will proceed, but would you like to remove the pdf file?",
                    "Remove Pdf File", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                if(result == MessageBoxResult.Yes)
                {
                    try
                    {
                        deletedPdf = _curSong.Images[0];
                        DeleteImage(0);
                    }
                    catch(Exception)
                    {
                    }
                }
                else if (result == MessageBoxResult.No)
                {
                    addAfter = false;
                }
                else
                {
                    return;
                }
            }
            var convDlg = new PdfConvertDlg(_previewer, deletedPdf) { Owner = this };
            if(convDlg.ShowDialog() == true)
            {
                if (addAfter && convDlg.Images != null && convDlg.Images.Length > 0)
                {
                    try
                    {
                        foreach (var image in convDlg.Images)
                        {
                            // Converted images are recorded so SendSong receives them on OK.
                            _convertedImagesToDelete.Add(image);
                            imageList.Items.Add(image);
                            _previewer.AddFile(image, false, imageGrid.ActualWidth, imageGrid.ActualHeight, _curSong, _curSong.Pages, true);
                            if (imageList.Items.Count == 1)
                                imageList.SelectedIndex = 0;
                            if (titleText.Text.Length == 0)
                            {
                                ExtractSongName(image);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show("Error: Unable to add all songs after convert. Manually adding the files may be necessary", "Error During Add");
                    }
                    // Temporary header; ResetImages below rewrites it.
                    imageGroupBox.Header = "Preview:   " + _previewer.CurrentPage + " of " + _curSong.Pages;
                    okButton.IsEnabled = imageList.Items.Count > 0 && titleText.Text.Length > 0 && albumText.Text.Length > 0 &&
                                     artistText.Text.Length > 0;
                    ResetImages();
                }
            }
        }

        /// <summary>
        /// Adds the removable storage option once the handler has a removable path, preselecting it
        /// by the same rule Window_Loaded uses.
        /// </summary>
        public void OnSDCardResponse()
        {
            if (_handler.RemovablePath != null && _handler.RemovablePath.Length > 0)
            {
                cbStorage.Items.Add(RemovableString);
                if((!_isEdit && !_isCopy && _prefs._defaultStorageLocation == 2) || ((_isEdit || _isCopy) && _curSong.Images[0].Contains(_handler.RemovablePath)))
                    cbStorage.SelectedIndex = 1;
            }
        }

        /// <summary>
        /// Passes the window's new size and the current zoom to the previewer.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_previewer != null)
            {
                _previewer.ResizeImages(e.NewSize.Width, e.NewSize.Height, zoomSlider.Value);
            }
        }

        /// <summary>
        /// In edit and copy mode, deletes the local copies of pages fetched from the tablet, each
        /// in its own try so one failure does not stop the rest, and frees the tablet request
        /// unless OK already did.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (_curSong != null)
            {
                if (_isEdit || _isCopy)
                {
                    for (int i = 0; i < _curSong.FromAndroid.Count; i++)
                    {
                        try
                        {
                            if (_curSong.FromAndroid[i])
                                File.Delete(_curSong.LocalImages[i]);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                if (!_okClicked)
                {
                    try
                    {
                        _handler.FreeRequest(_curSong);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void bookmarksButton_Click(object sender, RoutedEventArgs e)
        {
            var bookmarkDlg = new BookmarkManagerDlg(_previewer, _ldm, _curSong) { Owner = this };
            bookmarkDlg.ShowDialog();
        }

        /// <summary>
        /// Reloading the genres clears the items and the selection, so the song's genre is selected
        /// again afterwards.
        /// </summary>
        private void btnEditGenres_Click(object sender, RoutedEventArgs e)
        {
            var cgd = new CustomGenresDialog(_ldm, _curSong) { Owner = _owner };
            cgd.ShowDialog();
            LoadCustomGenres();
            genreCombo.SelectedItem = _curSong.Genre;
        }

        /// <summary>
        /// In SelectionChanged the ComboBox Text can still hold the old value, so a selected index
        /// also counts as having an artist.
        /// </summary>
        private void artistText_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            okButton.IsEnabled = imageList.Items.Count > 0 && titleText.Text.Length > 0 && albumText.Text.Length > 0 && (artistText.Text.Length > 0 || artistText.SelectedIndex >= 0);
        }

        private void artistText_TextInput(object sender, TextCompositionEventArgs e)
        {
            okButton.IsEnabled = imageList.Items.Count > 0 && titleText.Text.Length > 0 && albumText.Text.Length > 0 && artistText.Text.Length > 0;
        }

        /// <summary>
        /// Same rule for the book: a selected index counts even if Text has not updated yet.
        /// </summary>
        private void albumText_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            okButton.IsEnabled = imageList.Items.Count > 0 && titleText.Text.Length > 0 && (albumText.SelectedIndex >= 0 || albumText.Text.Length > 0) && artistText.Text.Length > 0;
        }

        private void albumText_TextInput(object sender, TextCompositionEventArgs e)
        {
            okButton.IsEnabled = imageList.Items.Count > 0 && titleText.Text.Length > 0 && albumText.Text.Length > 0 && artistText.Text.Length > 0;
        }

        /// <summary>
        /// The four audio fields are replaced only when the dialog returns true; they stay parallel
        /// because they come from the same dialog.
        /// </summary>
        private void btnAudioFiles_Click(object sender, RoutedEventArgs e)
        {
            var musicForm = new SelectMusicDialog(_owner, _curAudioTitles, _curAudioFiles,
                                              _handler.AndroidSDPath.Length > 0,
                                              _handler.RemovablePath.Length > 0, _handler.AndroidSDPath,
                                              _handler.RemovablePath) { Owner = _owner };
            try
            {
                if (musicForm.ShowDialog() == true)
                {
                    _curAudioTitles = musicForm.TrackTitles;
                    _curAudioFiles = musicForm.TrackPaths;
                    _localTracks = musicForm.IsLocalFile;
                    _trackStorage = musicForm.StorageLocation;
                }
            }
            catch (Exception)
            {
            }
        }

        private void tbCustom_GotFocus(object sender, RoutedEventArgs e)
        {
            var temp = UIChildFinder.FindChild(tbCustom, "PART_EditableTextBox", typeof(TextBox)) as TextBox;
            if (temp == null)
                return;

            temp.SelectAll();
        }

        /// <summary>
        /// For a PDF it moves the page number, and pageText_ValueChanged navigates; for images it
        /// selects the next list item, and the selection handler navigates.
        /// </summary>
        private void rightButton_Click(object sender, RoutedEventArgs e)
        {
            if (_previewer != null && _previewer.CanGotoNextPage)
            {
                if (_curSong.IsPdf)
                {
                    pageText.Value = pageText.Value + 1;
                    imageGroupBox.Header = "Preview:   " + pageText.Value + " of " + _curSong.Pages;
                }
                else
                {
                    if (imageList.SelectedIndex < imageList.Items.Count)
                        imageList.SelectedIndex++;
                }
            }
        }

        /// <summary>
        /// Mirror of the right button, stepping one page or list item back.
        /// </summary>
        private void leftButton_Click(object sender, RoutedEventArgs e)
        {
            if (_previewer != null && _previewer.CanGotoLastPage)
            {
                if (_curSong.IsPdf)
                {
                    pageText.Value = pageText.Value - 1;
                    imageGroupBox.Header = "Preview:   " + pageText.Value + " of " + _curSong.Pages;
                }
                else
                {
                    if (imageList.SelectedIndex >= 0)
                        imageList.SelectedIndex--;
                }
            }
        }

        /// <summary>
        /// Typed zoom goes to the slider, whose handler stores it; _ignoreChange stops the echo
        /// when the slider updates this box.
        /// </summary>
        private void zoomText_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_ignoreChange)
                return;

            zoomSlider.Value = zoomText.Value.Value;
        }

        /// <summary>
        /// Converts the 1-based text to the 0-based slider and navigates within the song the
        /// previewer currently shows.
        /// </summary>
        private void pageText_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_ignoreChange)
                return;

            pageSlider.Value = pageText.Value.Value - 1;
            if (_previewer != null)
                _previewer.GotoPage(_previewer.CurrentSongIndex, (int)pageSlider.Value, true);
        }

        /// <summary>
        /// 1-based label to the 0-based slider; the slider's handler then recomputes the range.
        /// </summary>
        private void startPageLabel_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_ignoreChange)
                return;

            startPageSlider.Value = startPageLabel.Value.Value - 1;
        }

        /// <summary>
        /// 1-based end label to the 0-based end slider, whose handler recomputes Pages.
        /// </summary>
        private void endPageLabel_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_ignoreChange)
                return;

            endPageSlider.Value = endPageLabel.Value.Value - 1;
        }

        /// <summary>
        /// While a numeric box has focus OK stops being the default button, so Enter confirms the
        /// typed value instead of saving the song.
        /// </summary>
        private void pageText_GotFocus(object sender, RoutedEventArgs e)
        {
            okButton.IsDefault = false;
        }

        private void pageText_LostFocus(object sender, RoutedEventArgs e)
        {
            okButton.IsDefault = true;
        }

        /// <summary>
        /// Enter moves focus to the grid, which commits the value and, through LostFocus, makes OK
        /// the default again.
        /// </summary>
        private void pageText_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                imageGrid.Focus();
            }
        }

        /// <summary>
        /// Same Enter handling as the page box, for the end label.
        /// </summary>
        private void endPageLabel_GotFocus(object sender, RoutedEventArgs e)
        {
            okButton.IsDefault = false;
        }

        private void endPageLabel_LostFocus(object sender, RoutedEventArgs e)
        {
            okButton.IsDefault = true;
        }

        private void endPageLabel_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                imageGrid.Focus();
            }
        }

        /// <summary>
        /// Same Enter handling for the start label.
        /// </summary>
        private void startPageLabel_GotFocus(object sender, RoutedEventArgs e)
        {
            okButton.IsDefault = false;
        }

        private void startPageLabel_LostFocus(object sender, RoutedEventArgs e)
        {
            okButton.IsDefault = true;
        }

        private void startPageLabel_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                imageGrid.Focus();
            }
        }

        /// <summary>
        /// Same Enter handling for the zoom box, so Enter applies the zoom without saving.
        /// </summary>
        private void zoomText_GotFocus(object sender, RoutedEventArgs e)
        {
            okButton.IsDefault = false;
        }

        private void zoomText_LostFocus(object sender, RoutedEventArgs e)
        {
            okButton.IsDefault = true;
        }

        private void zoomText_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                imageGrid.Focus();
            }
        }
    }
}
