/*
 * A WPF dialog that scans a chosen folder for PDFs, images and freehand (.fh) files, turns them
 * into library songs through LibraryDataManager.AddSong, and then sends those songs to the tablet
 * through the ConnectionHandler. The constructor fills the controls and restores saved options.
 * The OK button copies the control values into fields and starts a background thread running
 * StartImport. StartImport walks the folder tree with ImportDirectory, which groups runs of
 * similarly named images into one multi-page song and hands each PDF to HandlePDF. The import
 * thread and the UI thread share the _cancel, _showErrors and _totalSum fields; any control access
 * from the import thread goes through the Dispatcher. Closing the window stops a running import
 * and writes the options back to the preference document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.IO;
using Path = System.IO.Path;
using System.Threading;
using LibraryStorage;
using System.Runtime.InteropServices;
using Utility;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for BatchImportDialog.xaml
    /// </summary>
    public partial class BatchImportDialog : Window
    {
        /// <summary>
        /// Root folder of the scan; it stays empty and OK stays disabled until a folder is picked
        /// with the browse button.
        /// </summary>
        private string _dir = "";
        /// <summary>
        /// Selected index of cbSource; it is passed to AddSong unchanged for every imported song.
        /// </summary>
        private int _sourceType;
        /// <summary>
        /// One-based storage location: cbCopyTo.SelectedIndex + 1. It is passed to both AddSong and
        /// SendSongs and saved under the StorageLocation key.
        /// </summary>
        private int _copyLocation = 1;
        private bool _createSubDirs = true;
        /// <summary>
        /// Artist, album and genre are the dialog-wide defaults; a non-null override coming from
        /// subfolder names replaces them for each song.
        /// </summary>
        private string _artist;
        private string _album;
        private string _genre;
        /// <summary>
        /// Built-in and custom genres, sorted, in the same order as the cbGenre items, so
        /// btnOK_Click can index this list with cbGenre.SelectedIndex.
        /// </summary>
        private List<string> genreList = new List<string>();
        private int _key;
        private string _custom;
        private bool _recursiveScan = true;
        private bool _scanPDF = true;
        private bool _scanImages = true;
        private LibraryDataManager _ldm;
        /// <summary>
        /// Set on the UI thread by Cancel or Window_Closing and polled by the import thread between
        /// files and folders, so the file in progress still finishes.
        /// </summary>
        private bool _cancel = false;
        private bool _deleteOriginals = false;
        // Freehand files whose songs were added; their songs hold only the extracted pages.
        private List<string> _importedFreehand = new List<string>();
        /// <summary>
        /// Running count of songs added in this import, shared by ImportDirectory, addImages and
        /// HandlePDF; it is shown in the progress text and the final message.
        /// </summary>
        private int _totalSum;
        /// <summary>
        /// 0 builds titles with ExtractSongName; any other index uses the file name minus its
        /// extension.
        /// </summary>
        private int _titleType = 0;
        private string _sdPath = "";
        private string _removablePath = "";
        private bool _metaSubDirs = false;
        /// <summary>
        /// Once the user answers No to an error prompt, this stays false and later errors are
        /// skipped silently until OK is pressed again.
        /// </summary>
        private bool _showErrors = true;
        private string _lastPath = "";
        private bool _avoidDuplicates = false;
        /// <summary>
        /// Library file names reduced to duplicate-check keys. It is built lazily once per dialog
        /// and stays null while avoid-duplicates is off.
        /// </summary>
        private Dictionary<String, Boolean> _fileMap;

        /// <summary>
        /// Supplies the tablet storage paths in the constructor and sends the finished songs at the
        /// end of StartImport.
        /// </summary>
        private ConnectionHandler _handler;

        /// <summary>
        /// Creates a new BatchImportDialog with empty fields.
        /// </summary>
        public BatchImportDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Creates a new BatchImportDialog with the supplied metadata and fills in the values for
        /// the user with whatever they want.
        /// </summary>
        /// <param name="sourceType"></param>
        /// <param name="artist"></param>
        /// <param name="album"></param>
        /// <param name="genre"></param>
        /// <param name="key"></param>
        /// <param name="custom"></param>
        /// <param name="ldm"></param>
        /// <param name="handler"></param>
        public BatchImportDialog(int sourceType, string artist, string album, string genre, int key, string custom, LibraryDataManager ldm, ConnectionHandler handler)
        {
            InitializeComponent();

            this._sourceType = sourceType;
            this._artist = artist;
            this._album = album;
            this._genre = genre;
            this._key = key;
            this._custom = custom;
            this._ldm = ldm;
            this._sdPath = handler.AndroidSDPath;
            this._removablePath = handler.RemovablePath;
            this._handler = handler;
            // The bar only switches to indeterminate mode when OK starts the import.
            this.progressBar1.IsIndeterminate = false;

            // With no removable path, the second copy-to entry is removed, so every later entry
            // moves down one index. A saved StorageLocation is then applied to that shifted list.
            if (_removablePath.Length == 0)
            {
                this.cbCopyTo.Items.RemoveAt(1);
            }

            try
            {
                // Any exception while building the genre list is swallowed, leaving whatever items
                // were already added.
                genreList.AddRange(MainWindow.GenreList);
                foreach (CustomGenre cg in _ldm.CustomGenres)
                {
                    genreList.Add(cg.Name);
                }
                genreList.Sort();
                cbGenre.Items.Clear();
                foreach (string str in genreList)
                {
                    cbGenre.Items.Add(str);
                }
            }
            catch (Exception) { }

            // The metadata passed in by the caller fills the controls. The saved preferences below
            // only cover the scan options, not these fields.
            cbSource.SelectedIndex = _sourceType;
            tbArtist.Text = _artist;
            tbAlbum.Text = _album;
            cbGenre.SelectedItem = this._genre;
            cbKey.SelectedIndex = key;
            tbCustom.Text = custom;

            this.tbArtist.ItemsSource = _ldm.Artists;
            this.tbAlbum.ItemsSource = _ldm.Books;

            // Autocomplete source for the custom field: one song per distinct non-empty Custom
            // value, keeping the first song found for each value.
            Dictionary<string, Song> map = new Dictionary<string, Song>();
            List<Song> customSongs = new List<Song>();
            foreach (Song song in _ldm.Songs)
            {
                if (song.Custom.Length > 0)
                {
                    Song lookupResult;
                    if (map.TryGetValue(song.Custom, out lookupResult) == false)
                    {
                        map[song.Custom] = song;
                        customSongs.Add(song);
                    }
                }
            }
            this.tbCustom.ItemsSource = customSongs;

            // When the supplied genre is not in the list, SelectedItem leaves no selection, so the
            // fallback is applied.
            if (cbGenre.SelectedIndex < 0) cbGenre.SelectedItem = "Instrumental";
            // Saved options replace the field defaults and are pushed into the checkboxes. When
            // Open fails, the checkboxes are left as they are.
            _doc = new PreferenceDocument(BI_PREF_NAME);
            if (_doc.Open(true))
            {
                _lastPath = _doc.GetString(BI_LAST_PATH_KEY, "");
                _recursiveScan = _doc.GetBoolean(BI_SCAN_SUB_DIRS_KEY, _recursiveScan);
                _metaSubDirs = _doc.GetBoolean(BI_USE_SUB_DIRS_META_KEY, _metaSubDirs);
                _scanPDF = _doc.GetBoolean(BI_SCAN_FOR_PDFS_KEY, _scanPDF);
                _scanImages = _doc.GetBoolean(BI_SCAN_FOR_IMAGES_KEY, _scanImages);
                _deleteOriginals = _doc.GetBoolean(BI_DELETE_ORIGINALS_KEY, _deleteOriginals);
                _createSubDirs = _doc.GetBoolean(BI_CREATE_SUB_DIRS_KEY, _createSubDirs);
                _avoidDuplicates = _doc.GetBoolean(BI_AVOID_DUPLICATES_KEY, _avoidDuplicates);
                _copyLocation = _doc.GetInt(BI_STORAGE_LOCATION, _copyLocation);
                _titleType = _doc.GetInt(BI_TITLE_TYPE, _titleType);
                this.cbScanSubs.IsChecked = _recursiveScan;
                this.cbSubMetadata.IsChecked = _metaSubDirs;
                this.cbPDFs.IsChecked = _scanPDF;
                this.cbImages.IsChecked = _scanImages;
                this.cbDeleteOriginals.IsChecked = _deleteOriginals;
                this.cbCreateSubDir.IsChecked = _createSubDirs;
                this.cbAvoidDuplicate.IsChecked = _avoidDuplicates;
                // The stored value is one-based, while the combo index is zero-based.
                this.cbCopyTo.SelectedIndex = _copyLocation - 1;
                this.cbTitle.SelectedIndex = _titleType; 
            }
        }

        /// <summary>
        /// Preference document name and the keys under which Window_Closing stores each option and
        /// the constructor reads it back.
        /// </summary>
        private const string BI_PREF_NAME = "batch_import";
        private const string BI_LAST_PATH_KEY = "LastPath";
        private const string BI_SCAN_SUB_DIRS_KEY = "ScanSubDirs";
        private const string BI_USE_SUB_DIRS_META_KEY = "UseSubDirsMeta";
        private const string BI_SCAN_FOR_PDFS_KEY = "ScanForPdfs";
        private const string BI_SCAN_FOR_IMAGES_KEY = "ScanForImages";
        private const string BI_DELETE_ORIGINALS_KEY = "DeleteOriginals";
        private const string BI_CREATE_SUB_DIRS_KEY = "CreateSubDirs";
        private const string BI_AVOID_DUPLICATES_KEY = "AvoidDuplicates";
        private const string BI_STORAGE_LOCATION = "StorageLocation";
        private const string BI_TITLE_TYPE = "TitleType";
        private PreferenceDocument _doc;

        private void btnBrowseDir_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();
            // The trailing backslash makes the browser open inside the last folder, not on it.
            if (_lastPath.Length > 0)
            {
                dlg.SelectedPath = _lastPath + "\\";
            }
            if (dlg.ShowDialog() == true)
            {
                this._dir = dlg.SelectedPath;
                this.btnOK.IsEnabled = true;
                this.textBlock1.Text = this._dir;
                this._lastPath = _dir;
                // The path is only staged in the document here; it reaches storage when
                // Window_Closing calls Commit.
                _doc.PutValue(BI_LAST_PATH_KEY, _lastPath);
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.progressBar1.IsEnabled = true;
            this.progressBar1.IsIndeterminate = true;
            this.tbArtist.Text = this.tbArtist.Text.Trim();
            this.tbAlbum.Text = this.tbAlbum.Text.Trim();
            this.tbCustom.Text = this.tbCustom.Text.Trim();
            // Every control value is copied into a field before the thread starts, because WPF
            // controls may only be read on the UI thread and StartImport reads only these fields.
            this._titleType = this.cbTitle.SelectedIndex;
            this._sourceType = this.cbSource.SelectedIndex;
            this._key = this.cbKey.SelectedIndex;
            this._artist = this.tbArtist.Text.Trim();
            this._album = this.tbAlbum.Text.Trim();
            // This relies on cbGenre's items matching genreList index for index, as the
            // constructor sets them up.
            this._genre = genreList[cbGenre.SelectedIndex];
            this._custom = this.tbCustom.Text;
            this._metaSubDirs = this.cbSubMetadata.IsChecked == true;
            this._recursiveScan = this.cbScanSubs.IsChecked == true;
            this._scanPDF = this.cbPDFs.IsChecked == true;
            this._scanImages = this.cbImages.IsChecked == true;
            this._deleteOriginals = this.cbDeleteOriginals.IsChecked == true;
            this._copyLocation = cbCopyTo.SelectedIndex + 1;
            this._createSubDirs = cbCreateSubDir.IsChecked == true;
            this._avoidDuplicates = cbAvoidDuplicate.IsChecked == true;
            // Each run starts with error prompts enabled, even if the previous run turned them
            // off.
            this._showErrors = true;
            // OK stays disabled while the import runs; Cancel enables it again.
            this.btnOK.IsEnabled = false;

            // The import runs off the UI thread so the window keeps repainting and the Cancel
            // button keeps responding.
            Thread importThread = new Thread(this.StartImport);
            importThread.Start();
        }

        public void StartImport()
        {
            try
            {
                // The native renderer's caches are cleared first; any failure there is ignored and
                // the import continues.
                ClearCaches();
            }
            catch (Exception) { }
            try
            {
                // Keys drop the extension and everything from the last underscore on. For example,
                // a library file "Moon_River_2.pdf" gives the key "Moon_River", which matches a
                // new "Moon_River.pdf". A name without an underscore is stored whole.
                if (_avoidDuplicates == true && _fileMap == null)
                {
                    _fileMap = new Dictionary<string, bool>();
                    List<string> files = _ldm.GetAllFiles();
                    foreach (var f in files)
                    {
                        string nameOnly = Path.GetFileNameWithoutExtension(f);
                        int underLoc = nameOnly.LastIndexOf('_');
                        if (underLoc >= 0)
                        {
                            _fileMap[nameOnly.Substring(0, underLoc)] = true;
                        }
                        else
                        {
                            _fileMap[nameOnly] = true;
                        }
                    }
                }
                // Collects every song created anywhere in the tree, so all of them can be sent in
                // one SendSongs call.
                List<Song> songs = new List<Song>();
                ImportDirectory(this._dir,
                    null,
                    null,
                    null,
                    songs);

                // Every entry of each song's FromAndroid list is set to false before SendSongs
                // receives the list.
                foreach (Song s in songs)
                {
                    for (int i = 0; i < s.FromAndroid.Count; i++)
                    {
                        s.FromAndroid[i] = false;
                    }
                }

                SetText("Sending files to tablet...");
                _handler.SendSongs(songs, _copyLocation);
                // SendSongs sends on this thread, so the added songs' source files are on the
                // tablet by now and can be deleted when the user asked for it.
                if (_deleteOriginals)
                {
                    List<string> originals = new List<string>(_importedFreehand);
                    foreach (Song s in songs)
                    {
                        originals.AddRange(s.LocalImages);
                    }
                    foreach (string file in originals)
                    {
                        try { File.Delete(file); }
                        catch (Exception) { }
                    }
                }
                // A cancelled run skips only this message. The songs gathered before the cancel
                // are still sent, and their originals are still deleted when that option is on.
                if (!_cancel)
                {
                    MessageBox.Show("Batch import successful. " + _totalSum + " songs were added.", "Batch Import Complete");
                }

                // Closing must happen on the UI thread that owns the window.
                this.Dispatcher.Invoke(new Action(CloseDialog));
            }
            catch (Exception e)
            {
                // On an unexpected failure the dialog stays open with OK still disabled.
                MessageBox.Show("Unrecoverable error encountered during batch import: " + e.ToString(), "Batch Import Failed", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        public void CloseDialog()
        {
            try
            {
                // Assigning DialogResult can throw, for example when the window was not shown
                // modally; Close still runs afterwards.
                this.DialogResult = true;
            }
            catch (Exception) { }
            this.Close();
        }

        public void SetText(string text)
        {
            // BeginInvoke queues the update without waiting, so the import thread never blocks on
            // the UI thread just to show progress.
            this.tbProgress.Dispatcher.BeginInvoke(new Action<string>(MySetText), text);
        }

        public void MySetText(string text)
        {
            this.tbProgress.Text = text;
        }

        /// <summary>
        /// Returns the folder's files, or null when the folder cannot be listed; the caller then
        /// skips that folder.
        /// </summary>
        private string[] GetDirFiles(string currentDir)
        {
            string[] files = null;
            try
            {
                files = Directory.GetFiles(currentDir);
            }
            catch (Exception e)
            {
                if (_showErrors)
                {
                    // Yes keeps showing errors, No silences them for the rest of the run, and
                    // Cancel stops the import through Cancel on the UI thread.
                    MessageBoxResult mbr = MessageBox.Show("Skipping folder '" + currentDir + "' due to following error: " + e.ToString() + "\r\nContinue showing errors?", "Error reading folder", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                    if (mbr == MessageBoxResult.No)
                    {
                        _showErrors = false;
                    }
                    else if (mbr == MessageBoxResult.Cancel)
                    {
                        this.Dispatcher.Invoke(new Action(this.Cancel));
                    }
                }
                return null;
            }
            try {
                // Sorting puts numbered pages such as song01, song02 next to each other, so the
                // grouping in ImportDirectory sees them in a row.
                Array.Sort(files);
            } catch (Exception ) {}
            return files;
        }

        /// <summary>
        /// Imports one folder and then its subfolders. The ov arguments are subfolder-derived
        /// overrides; null means the dialog default is used. The songs it creates are appended to
        /// songs, and _totalSum goes up for each one.
        /// </summary>
        protected void ImportDirectory(string currentDir, string ovArtist, string ovAlbum, string ovGenre, List<Song> songs)
        {
            // The image group being collected and not yet turned into a song; firstImageFound is
            // true exactly while this list has entries.
            List<string> imagesInDir = new List<string>();
            bool firstImageFound = false;
            string[] files = GetDirFiles(currentDir);
            if (files == null)
            {
                return;
            }

            foreach (string file in files)
            {
                // A cancel stops the loop before the next file, leaving any pending image group
                // unadded.
                if (_cancel)
                {
                    return;
                }
                try
                {
                    string fileName = Path.GetFileName(file);
                    string ext = Path.GetExtension(file);
                    bool isPDF = ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
                    // Already false when image scanning is off, so the image branches below never
                    // fire in that case.
                    bool isImage = _scanImages && !isPDF && (ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                        ext.Equals(".gif", StringComparison.OrdinalIgnoreCase) || ext.Equals(".bmp", StringComparison.OrdinalIgnoreCase) ||
                        ext.Equals(".png", StringComparison.OrdinalIgnoreCase));

                    // This branch runs for a PDF when PDF scanning is on, or for an image whose
                    // name is not close to the first image of the open group. Either case closes
                    // the pending group first. A PDF with PDF scanning off matches no branch and
                    // is skipped.
                    if ((_scanPDF && isPDF != false) || (isImage != false && firstImageFound != false && NamesAreClose(file, imagesInDir[0], 3) == false))
                    {
                        if (firstImageFound)
                        {
                            firstImageFound = false;
                            // The counter goes up before addImages so the status text can show the
                            // song number. It is taken back when addImages returns false, which
                            // happens when the group is skipped as a duplicate or gets no song.
                            _totalSum += 1;
                            if (addImages(imagesInDir, ovArtist, ovAlbum, ovGenre, songs) == false)
                            {
                                _totalSum -= 1;
                            }
                            else
                            {
                                SetText("Adding Song #" + _totalSum + " - " + fileName);
                            }
                            imagesInDir.Clear();
                        }
                        // The PDF becomes its own song; a non-matching image starts a new group
                        // instead.
                        if (isPDF)
                        {
                            HandlePDF(file, fileName, ovArtist, ovAlbum, ovGenre, songs);
                        }
                        else
                        {
                            firstImageFound = true;
                            imagesInDir.Add(file);
                        }
                    }
                    else if (_scanImages && isImage != false)
                    {
                        // An image with no open group starts one; an image close to the group's
                        // first page joins it as the next page.
                        firstImageFound = true;
                        imagesInDir.Add(file);
                    }
                    else if (ext.Equals(".fh", StringComparison.OrdinalIgnoreCase))
                    {
                        // The pending image group is closed before the freehand file, so songs
                        // follow the sorted file order.
                        if (firstImageFound)
                        {
                            firstImageFound = false;
                            _totalSum += 1;
                            if (addImages(imagesInDir, ovArtist, ovAlbum, ovGenre, songs) == false)
                            {
                                _totalSum -= 1;
                            }
                            else
                            {
                                SetText("Adding Song #" + _totalSum + " - " + fileName);
                            }
                            imagesInDir.Clear();
                        }
                        // Each freehand file yields a list of extracted PNG paths; null or an
                        // empty list counts as a failed conversion.
                        List<string> pngFiles = FileUtils.ConvertFreehandFile(file);
                        if (pngFiles == null || pngFiles.Count == 0)
                        {
                            if (_showErrors)
                            {
                                MessageBoxResult mbr = MessageBox.Show("Error extracting pngs from freehand file " + file + ".\r\nContinue showing errors?", "Error importing freehand file", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                                if (mbr == MessageBoxResult.No)
                                {
                                    _showErrors = false;
                                }
                                else if (mbr == MessageBoxResult.Cancel)
                                {
                                    this.Dispatcher.Invoke(new Action(Cancel));
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // All pages of one freehand file become a single song.
                            _totalSum += 1;
                            if (addImages(pngFiles, ovArtist, ovAlbum, ovGenre, songs) == false)
                            {
                                _totalSum -= 1;
                            }
                            else
                            {
                                // Recorded so StartImport can delete the .fh file itself, because
                                // this song's LocalImages point at the extracted PNGs.
                                _importedFreehand.Add(file);
                                SetText("Adding Song #" + _totalSum + " - using " + fileName);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    if (_showErrors)
                    {
                        MessageBoxResult mbr = MessageBox.Show("Error adding file " + file + " due to error: " + e.ToString() + "\r\nContinue showing errors?", "Error importing file", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                        if (mbr == MessageBoxResult.No)
                        {
                            _showErrors = false;
                        }
                        else if (mbr == MessageBoxResult.Cancel)
                        {
                            this.Dispatcher.Invoke(new Action(Cancel));                            
                            return;
                        }
                    }
                }
            }

            try
            {
                // The last image group of the folder is only closed here, after the file loop
                // ends.
                if (firstImageFound)
                {
                    _totalSum += 1;
                    if (addImages(imagesInDir, ovArtist, ovAlbum, ovGenre, songs) == false)
                    {
                        _totalSum -= 1;
                    }
                    else if (imagesInDir.Count > 0)
                    {
                        SetText("Adding Song #" + _totalSum + " - " + imagesInDir[0]);
                    }
                }

                // Subfolders are visited after this folder's files, in sorted order, depth first.
                if (_recursiveScan)
                {
                    if (_cancel)
                    {
                        return;
                    }
                    string[] dirs = null;
                    try
                    {
                        dirs = Directory.GetDirectories(currentDir);
                        Array.Sort(dirs);
                        foreach (string subDir in dirs)
                        {
                            if (_cancel)
                            {
                                return;
                            }
                            try
                            {
                                DirectoryInfo di = new DirectoryInfo(subDir);
                                string name = di.Name;
                                // Successive folder levels fill artist, then album, then genre.
                                // For example, root\Bach\Partitas\Classical\a.pdf gets artist
                                // "Bach" and album "Partitas", and gets genre "Classical" only if
                                // that name is a known genre. Files directly in the root get no
                                // override.
                                if (_metaSubDirs)
                                {
                                    if (ovArtist == null)
                                    {
                                        ImportDirectory(subDir, name, ovAlbum, ovGenre, songs);
                                    }
                                    else if (ovAlbum == null)
                                    {
                                        ImportDirectory(subDir, ovArtist, name, ovGenre, songs);
                                    }
                                    else if (ovGenre == null)
                                    {
                                        // ovGenre is null here, so an unknown folder name leaves
                                        // the genre null and the next level down tries again.
                                        ImportDirectory(subDir, ovArtist, ovAlbum, FindGenre(name, ovGenre), songs);
                                    }
                                    else
                                    {
                                        ImportDirectory(subDir, ovArtist, ovAlbum, ovGenre, songs);
                                    }
                                }
                                else
                                {
                                    ImportDirectory(subDir, ovArtist, ovAlbum, ovGenre, songs);
                                }
                            }
                            catch (Exception ex)
                            {
                                if (_showErrors)
                                {
                                    MessageBoxResult mbr = MessageBox.Show("Error adding songs from folder " + subDir + " due to error: " + ex.ToString() + "\r\nContinue showing errors?", "Error importing folder", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                                    if (mbr == MessageBoxResult.No)
                                    {
                                        _showErrors = false;
                                    }
                                    else if (mbr == MessageBoxResult.Cancel)
                                    {
                                        this.Dispatcher.Invoke(new Action(Cancel));
                                        return;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Reached when the subfolder list itself cannot be read; the errors of
                        // individual subfolders are handled inside the loop.
                        if (_showErrors)
                        {
                            MessageBoxResult mbr = MessageBox.Show("Error adding songs from folder " + currentDir + " due to error: " + e.ToString() + "\r\nContinue showing errors?", "Error importing folder", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                            if (mbr == MessageBoxResult.No)
                            {
                                _showErrors = false;
                            }
                            else if (mbr == MessageBoxResult.Cancel)
                            {
                                this.Dispatcher.Invoke(new Action(Cancel));
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // This catch-all offers only an OK button, so it cannot cancel the run.
                if (_showErrors)
                {
                    MessageBox.Show("Error adding songs from folder " + currentDir + " due to error: " + e.ToString(), "Error importing folder", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
        }

        /// <summary>
        /// Returns genreName when it exactly matches (ordinal, case-sensitive) a built-in genre
        /// type or a custom genre name; otherwise it returns defaultGenre.
        /// </summary>
        private string FindGenre(string genreName, string defaultGenre)
        {
            foreach (Genre g in _ldm.Genres)
            {
                if (g.Type.Equals(genreName))
                {
                    return genreName;
                }
            }
            foreach (CustomGenre cg in _ldm.CustomGenres)
            {
                if (cg.Name.Equals(genreName))
                {
                    return genreName;
                }
            }
            return defaultGenre;
        }

        /// <summary>
        /// Decides whether two image paths belong to the same song. Paths whose full lengths differ
        /// by more than 2 are never close. Otherwise both paths lose their extension, and the part
        /// after the first numToIgnore characters, up to numToIgnore characters before the end of
        /// the shorter name, must be identical.
        /// </summary>
        private bool NamesAreClose(string file1, string file2, int numToIgnore)
        {
            int l1 = file1.Length;
            int l2 = file2.Length;
            // The length checks use the paths with their extensions; the comparison below uses
            // them without.
            if (l1 < numToIgnore + 1 || l2 < numToIgnore + 1 || Math.Abs(l1 - l2) > 2)
            {
                return false;
            }
            file1 = Path.ChangeExtension(file1, null);
            file2 = Path.ChangeExtension(file2, null);
            l1 = file1.Length;
            l2 = file2.Length;
            // Example with numToIgnore 3: "C:\s\song01.jpg" and "C:\s\song02.jpg" become
            // "C:\s\song01" and "C:\s\song02", so len = 8 and both compare "s\son". The differing
            // tail "g01"/"g02" is ignored, so they match. Names too short without their extension
            // give a negative Substring length, which throws into the caller's catch.
            int len = Math.Min(l1, l2) - numToIgnore;
            bool match = file1.Substring(numToIgnore, len - numToIgnore).Equals(file2.Substring(numToIgnore, len - numToIgnore));
            if (match)
            {
                bool match2 = true;
                for (int i = 0; i < numToIgnore; i++)
                {
                    if (file1[i] != file2[i])
                    {
                        match2 = false;
                        break;
                    }
                }
                // When the first numToIgnore characters match too, the names are close; otherwise
                // the characters just before the ignored tail decide.
                if (match2) return true;
                for (int i = len - numToIgnore; i < len; i++)
                {
                    if (file1[i] != file2[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Native PDF renderer entry points. The code here treats a negative id from LoadPdf as a
        /// failed load and reads needPassword to decide whether to ask for a password.
        /// </summary>
        [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetPdfPageCount(int documentId);

        [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ClearCaches();

        [DllImport("mb_renderer.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ClearDocument(int documentId);

        [DllImport("mb_renderer.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int LoadPdf([MarshalAs(UnmanagedType.LPStr)] string fileName,
            bool tryrepair, ref bool needPassword, [MarshalAs(UnmanagedType.LPStr)] string password);

        /// <summary>
        /// Creates one song from a PDF, using the native renderer only to count its pages. On
        /// success it adds the song to songs and raises _totalSum; a duplicate is skipped silently.
        /// </summary>
        private void HandlePDF(string file, string fileName, string ovArtist, string ovAlbum, string ovGenre, List<Song> songs)
        {
            string title = "";
            // The title rule matches addImages, except that ExtractSongName keeps trailing digits
            // on PDF names.
            if (_titleType == 0)
            {
                title = ExtractSongName(fileName, false);
            }
            else
            {
                int dotLoc = fileName.LastIndexOf('.');
                if (dotLoc >= 0)
                {
                    title = fileName.Substring(0, dotLoc);
                }
                else
                {
                    title = fileName;
                }
            }
            // Whole extension-less name lookup against the keys built in StartImport. A match
            // returns without counting or reporting anything.
            if (_avoidDuplicates)
            {
                string nameOnly = Path.GetFileNameWithoutExtension(fileName);
                bool exists = false;
                if (_fileMap.TryGetValue(nameOnly, out exists))
                {
                    return;
                }
            }
            try
            {
                bool password = false;
                // The first attempt uses an empty password; password is set when the file turns
                // out to need one.
                int docId = LoadPdf(file, true, ref password, "");
                string newPass = "";
                bool savePass = true;

                // The user is asked again after every wrong password until a load succeeds or the
                // dialog is dismissed. The last password entered is passed back in to prefill the
                // dialog.
                while (docId < 0 && password != false)
                {
                    // This runs on the import thread, so the dialog is made, shown and read on the
                    // UI thread.
                    bool? result = this.Dispatcher.Invoke(() =>
                    {
                        PasswordRequestDialog d = new PasswordRequestDialog(file, newPass);
                        d.Owner = this;
                        bool? shown = d.ShowDialog();
                        if (shown == true)
                        {
                            newPass = d.Password;
                            savePass = d.SavePassword;
                        }
                        return shown;
                    });
                    if (result == true)
                    {
                        // On a wrong password, docId stays negative and password stays set, so the
                        // loop asks again.
                        docId = LoadPdf(file, true, ref password, newPass);
                        if (docId < 0)
                        {
                            MessageBox.Show("The provided password is incorrect. Try again.", "Incorrect password", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                // A dismissed password dialog leaves docId negative, which leads to the read-error
                // prompt below.
                if (docId >= 0)
                {
                    int pageCount = GetPdfPageCount(docId);
                    // The renderer document is only needed for the page count, so it is released
                    // before the song is created, even if creating it fails.
                    ClearDocument(docId);
                    List<string> files = new List<string>();
                    files.Add(file);
                    List<float> zooms = new List<float>();
                    // Every page starts at zoom 100, one entry per page.
                    for (int i = 0; i < pageCount; i++)
                    {
                        zooms.Add(100);
                    }
                    // The password is stored with the song only when the user left "save password"
                    // on; an unprotected file passes an empty string either way.
                    Song song = _ldm.AddSong(title, ovAlbum == null ? _album : ovAlbum, ovArtist == null ? _artist : ovArtist, pageCount, 0, true, files,
                        ovGenre == null ? _genre : ovGenre, _sourceType, new List<string>(), new List<string>(), zooms,
                        _key, 0, _custom, _copyLocation, _sdPath, _removablePath, savePass ? newPass : "", _createSubDirs, false);
                    if (song == null)
                    {
                        if (_showErrors)
                        {
                            MessageBoxResult mbr = MessageBox.Show("Error creating song for file: " + file + ". Moving on to next file. Continue showing errors?",
                                "Error Creating Song", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                            if (mbr == MessageBoxResult.No)
                            {
                                _showErrors = false;
                            }
                            else if (mbr == MessageBoxResult.Cancel)
                            {
                                this.Dispatcher.Invoke(new Action(Cancel));
                                return;
                            }
                        }
                    }
                    else
                    {
                        // Points the song's local copy back at the source PDF, which is the path
                        // StartImport deletes when the delete-originals option is set.
                        song.LocalImages[0] = file;
                        // Unlike the image paths, the count only rises after the song exists, so
                        // nothing has to be taken back here.
                        _totalSum += 1;
                        SetText("Adding Song #" + _totalSum + " - " + fileName);
                        songs.Add(song);
                    }
                }
                else if (_showErrors)
                {
                    MessageBoxResult mbr = MessageBox.Show("Error importing " + file + ". Moving on to next file. Continue showing errors?", "Error Reading PDF", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                    if (mbr == MessageBoxResult.No)
                    {
                        _showErrors = false;
                    }
                    else if (mbr == MessageBoxResult.Cancel)
                    {
                        this.Dispatcher.Invoke(new Action(Cancel));
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                if (_showErrors)
                {
                    MessageBoxResult mbr = MessageBox.Show("Error adding file " + file + " due to error: " + e.ToString() + "\r\nContinue showing errors?", "Error importing file", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                    if (mbr == MessageBoxResult.No)
                    {
                        _showErrors = false;
                    }
                    else if (mbr == MessageBoxResult.Cancel)
                    {
                        this.Dispatcher.Invoke(new Action(Cancel));
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Underscores become spaces, and runs of spaces collapse to one. A space is inserted
        /// before an uppercase letter unless it starts the name or follows a space or another
        /// uppercase letter. For non-PDF files, trailing digits before the extension are dropped,
        /// so page numbers vanish. For example, "myFavorite_song02.jpg" gives "my Favorite song",
        /// "MoonRiver.png" gives "Moon River", and "song02.pdf" keeps "song02".
        /// </summary>
        protected string ExtractSongName(String fileName, bool isFullPath)
        {
            string file = isFullPath ? Path.GetFileName(fileName) : fileName;
            string result = "";
            bool firstLetter = true;
            bool lastSpace = false;
            bool lastUCase = false;
            file = file.Replace("_", " ");
            int extLoc = file.LastIndexOf('.');
            int index = 0;
            foreach (char c in file)
            {
                if (Char.IsUpper(c))
                {
                    if (!firstLetter && !lastSpace && !lastUCase)
                    {
                        result += " ";
                    }
                    lastUCase = true;
                    result += c;
                    lastSpace = false;
                }
                else
                {
                    if (c == '.' && index == extLoc)
                    {
                        if (file.EndsWith(".pdf") || file.EndsWith(".PDF"))
                        {
                            break;
                        }
                        while (result.Length > 0 && Char.IsDigit(result[result.Length - 1]))
                        {
                            result = result.Remove(result.Length - 1, 1);
                        }
                        break;
                    }
                    if (c == ' ')
                    {
                        if (!lastSpace)
                        {
                            lastSpace = true;
                            result += c;
                        }
                    }
                    else
                    {
                        lastSpace = false;
                        lastUCase = false;
                        result += c;
                    }
                }
                firstLetter = false;
                index += 1;
            }
            return result;
        }

        /// <summary>
        /// Builds one song from a group of image pages, in list order. fileList must hold at least
        /// one path. Returns false when the group is skipped as a duplicate or its song cannot be
        /// created.
        /// </summary>
        protected bool addImages(List<string> fileList, string ovArtist, string ovAlbum, string ovGenre, List<Song> songs)
        {
            // The title and the duplicate check both come from the first page only.
            string title = "";
            string fileName = Path.GetFileName(fileList[0]);
            if (_titleType == 0)
            {
                title = ExtractSongName(fileName, false);
            }
            else
            {
                int dotLoc = fileName.LastIndexOf('.');
                if (dotLoc >= 0)
                {
                    title = fileName.Substring(0, dotLoc);
                }
                else
                {
                    title = fileName;
                }
            }
            if (_avoidDuplicates)
            {
                string nameOnly = Path.GetFileNameWithoutExtension(fileName);
                bool exists = false;
                if (_fileMap.TryGetValue(nameOnly, out exists))
                {
                    return false;
                }
            }
            int count = fileList.Count;
            // Used only as a holder for the page and zoom lists passed to AddSong.
            Song tempSong = new Song();
            foreach (string file in fileList)
            {
                tempSong.Images.Add(file);
            }
            for (int i = 0; i < count; i++)
            {
                tempSong.ZoomPerPage.Add(100);
            }
            // Images are added with the PDF flag false and no password.
            Song song = _ldm.AddSong(title, ovAlbum == null ? _album : ovAlbum, ovArtist == null ? _artist : ovArtist, count, 0, false, tempSong.Images,
                ovGenre == null ? _genre : ovGenre, _sourceType, new List<string>(), new List<string>(), tempSong.ZoomPerPage,
                _key, 0, _custom, _copyLocation, _sdPath, _removablePath, "", _createSubDirs, false);

            if (song != null)
            {
                // Replaces each local image path with its source file by position; this needs
                // LocalImages to have no more entries than fileList.
                for (int i = 0; i < song.LocalImages.Count; i++)
                {
                    song.LocalImages[i] = fileList[i];
                }
                songs.Add(song);
            }
            return song != null;
        }

        /// <summary>
        /// Runs on the UI thread. It sets the flag the import loops poll, and enables OK again so a
        /// new import can be started.
        /// </summary>
        private void Cancel()
        {
            this._cancel = true;
            this.DialogResult = false;
            this.MySetText("Cancelling batch import...");
            this.btnCancel.IsEnabled = false;
            this.btnOK.IsEnabled = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Cancel();
        }

        /// <summary>
        /// Stops a running import and saves the options as currently shown in the controls,
        /// including changes made without pressing OK.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this._cancel = true;
            this._metaSubDirs = this.cbSubMetadata.IsChecked == true;
            this._recursiveScan = this.cbScanSubs.IsChecked == true;
            this._scanPDF = this.cbPDFs.IsChecked == true;
            this._scanImages = this.cbImages.IsChecked == true;
            this._deleteOriginals = this.cbDeleteOriginals.IsChecked == true;
            this._createSubDirs = cbCreateSubDir.IsChecked == true;
            this._avoidDuplicates = cbAvoidDuplicate.IsChecked == true;
            this._copyLocation = cbCopyTo.SelectedIndex + 1;
            this._titleType = cbTitle.SelectedIndex;
            // The staged values are only written out by the Commit call below.
            _doc.PutValue(BI_LAST_PATH_KEY, _lastPath);
            _doc.PutValue(BI_SCAN_SUB_DIRS_KEY, _recursiveScan);
            _doc.PutValue(BI_USE_SUB_DIRS_META_KEY, _metaSubDirs);
            _doc.PutValue(BI_SCAN_FOR_PDFS_KEY, _scanPDF);
            _doc.PutValue(BI_SCAN_FOR_IMAGES_KEY, _scanImages);
            _doc.PutValue(BI_DELETE_ORIGINALS_KEY, _deleteOriginals);
            _doc.PutValue(BI_CREATE_SUB_DIRS_KEY, _createSubDirs);
            _doc.PutValue(BI_AVOID_DUPLICATES_KEY, _avoidDuplicates);
            _doc.PutValue(BI_STORAGE_LOCATION, _copyLocation);
            _doc.PutValue(BI_TITLE_TYPE, _titleType);
            _doc.Commit();
        }
    }
}
