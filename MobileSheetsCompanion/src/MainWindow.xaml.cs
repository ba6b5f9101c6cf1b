/*
 * Runs the main companion window. It reads local preferences, builds a ConnectionHandler for Wi-Fi
 * or USB sync, and, once OnDatabaseCopied reports the tablet's database copied, loads a
 * LibraryDataManager whose songs fill the song list and the setlist and collection controls. Most
 * edits go through ManageSongWindow or SQL commands on _ldm, and the whole database is then sent
 * back with TransferDatabase. Handler callbacks may arrive off the UI thread, so progress,
 * connection and task methods marshal through the Dispatcher before touching controls.
 * _displayList is the one collection bound to the list view; CopyList, FilterList and Sort rebuild
 * or reorder it, and the disconnect paths clear it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using LibraryStorage;
using Microsoft.Win32;
using Utility;

namespace MobileSheetsCompanion
{
/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// VERSION of the app as a number (1.5.6)
    /// </summary>
    public const int VERSION = 10506;

    /// <summary>
    /// VERSION of the app in human readable format
    /// </summary>
    public const string VERSION_STR = "1.5.6";

    /// <summary>
    /// Returns _prefs, the defaults read from prefs.txt by ReadPreferences.
    /// </summary>
    public Preferences MetaPreferences {
        get { return _prefs; }
    }

    /// <summary>
    /// The TaskProgress whose text and progress the status bar shows. Null means idle; in that case
    /// AddTask makes the next task current instead of queuing it.
    /// </summary>
    private TaskProgress CurrentTask
    {
	    get;
	    set;
    }

    /// <summary>
    /// True when the source filter shows every source type; otherwise only songs whose Source
    /// equals _source are listed.
    /// </summary>
    private bool _showAll = true;
    /// <summary>
    /// Null until Initialize loads the first database copied from the tablet; replaced with a new
    /// manager on each connection.
    /// </summary>
    private LibraryDataManager _ldm;
    private Song.SourceType _source;
    private Preferences _prefs = new Preferences();
    /// <summary>
    /// The only ItemsSource for songListView. Filters rebuild its contents in place rather than
    /// replacing it, so the custom sort set on its default view stays attached.
    /// </summary>
    private ObservableCollection<Song> _displayList = new ObservableCollection<Song>();

    /// <summary>
    /// Header and direction of the last header click. Clicking the same header again flips the
    /// direction, and the old header is needed to clear its arrow when another column is chosen.
    /// </summary>
    private GridViewColumnHeader _lastHeaderClicked = null;
    private ListSortDirection _lastDirection = ListSortDirection.Ascending;

    /// <summary>
    /// Tasks waiting behind CurrentTask, served in arrival order by UpdateTask once the current one
    /// finishes; OnDisconnect empties it.
    /// </summary>
    private Queue<TaskProgress> _taskList = new Queue<TaskProgress>();

    /// <summary>
    /// The order must match the items of searchByCombo, because searchByCombo_SelectionChanged
    /// casts the selected index straight to this enum.
    /// </summary>
    private enum FilterColumn
    {
        All,
        Title,
        Artist,
        Album,
        Genre,
        Key,
        Difficulty,
        Custom
    };

    private FilterColumn _filter;

    /// <summary>
    /// Recreated by CreateConnectionHandler whenever the sync mode changes or a USB reconnect is
    /// requested.
    /// </summary>
    private ConnectionHandler _connectionHandler;
    /// <summary>
    /// Exists only in Wi-Fi mode, where it lists tablets found through OnTabletFound; it is null in
    /// USB mode.
    /// </summary>
    private TabletConnection _connectionDialog = null;

    /// <summary>
    /// Cached once in the constructor and passed to Dispatcher.Invoke or BeginInvoke, so worker
    /// threads can update the progress bar and label.
    /// </summary>
    private Action<string> m_setProgTextDel;
    private Action<double> m_setRangeDel;
    private Action m_advanceProgDel;
    private Action m_resetProgDel;

    /// <summary>
    /// Read from and written to the updates entry of prefs.txt; it decides whether the constructor
    /// starts the background update check.
    /// </summary>
    public bool _updatesEnabled = true;
    /// <summary>
    /// Column name understood by ListSorter. AddNewSong, Initialize, batch import and the articles
    /// toggle reapply this sort, so the list starts sorted by Title ascending.
    /// </summary>
    private string _lastSortColumn= "Title";

    /// <summary>
    /// Set each time the backup dialog opens and kept afterwards; the OnBackup callbacks forward to
    /// it and do nothing while it is null.
    /// </summary>
    private BackupDialog backupDlg;

    public MainWindow()
    {
        InitializeComponent();
        // Crash handling is turned on before the try block, so it is active even when the rest of
        // initialization fails.
        HockeyApp.CrashHandler.Instance.HandleCrashes(true);

        try {
            m_setProgTextDel = new Action<string>(SetProgressText);
            m_setRangeDel = new Action<double>(SetProgressRange);
            m_advanceProgDel = new Action(AdvanceProgress);
            m_resetProgDel = new Action(ResetProgress);

            songListView.ItemsSource = _displayList;

            // ReadPreferences must run first: it loads the sync mode from connection_settings, and
            // that mode decides how CreateConnectionHandler builds the handler.
            ReadPreferences();
            CreateConnectionHandler();

            // The check runs on its own thread and shows a message only when a newer version is
            // found.
            if(_updatesEnabled) {
                CheckForUpdates();
            }

            // Only records the user's answer; the restore itself happens in Initialize when the
            // tablet's database arrives.
            CheckForBackupDatabase();
        }
        catch(Exception ex) {
            MessageBox.Show("Error initializing: " + ex.ToString());
            // the window needs its connection handler even when the preferences could not be read
            if(_connectionHandler == null)
                CreateConnectionHandler();
        }
    }

    /// <summary>
    /// Wi-Fi mode uses the configured send and receive ports and creates the tablet chooser dialog.
    /// USB mode uses the library's default send and receive ports and drops the dialog. The
    /// broadcast port comes from Settings in both modes. Callers that switch modes disconnect the
    /// previous handler first, as the USB menu handlers do.
    /// </summary>
    private void CreateConnectionHandler() {
        if(Settings._syncMode == Settings.ConnectionType.Wifi) {
            _connectionHandler = new ConnectionHandler(this,Settings._broadcastPort,Settings._sendPort,Settings._recvPort);
            _connectionDialog = new TabletConnection(_connectionHandler,this);
        }
        else {
            _connectionHandler = new ConnectionHandler(this,Settings._broadcastPort,LibraryStorage.Settings.DEFAULT_SEND_PORT,LibraryStorage.Settings.DEFAULT_RECEIVE_PORT);
            _connectionDialog = null;
        }
    }

    /// <summary>
    /// The backup sits beside the database file with a _backup suffix. Answering Yes sets
    /// _restoreDatabase, which Initialize consumes on the next connection; answering No removes the
    /// temp directory. Any exception, including one from the path lookup, is swallowed so startup
    /// continues.
    /// </summary>
    public void CheckForBackupDatabase() {
        try {
            if(File.Exists(DBManager.GetDatabasePath() + "_backup")) {
                if(MessageBox.Show("The program may have abnormally exited or encountered an error. A backup of your database before the error has been found. Would you like to restore this when you connect to your tablet?",
                                "Backup Database Found",MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) {
                    _restoreDatabase = true;
                }
                else
                    DeleteTempDirectory();
            }
        }
        catch(Exception) {
        }
    }

    /// <summary>
    /// prefs.txt holds one value per line in a fixed order, the same order CreatePreferences and
    /// onEnableUpdates write. A file that ends early leaves the remaining fields at their
    /// Preferences defaults. When the file is missing, or its version entry differs from VERSION,
    /// the file is rewritten and the what's-new dialog is prepared for Window_Loaded.
    /// </summary>
    public void ReadPreferences() {
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MobileSheetsCompanion";
    
        // create the folder if it doesn't exist
        if(!Directory.Exists(folder))
            Directory.CreateDirectory(folder);

        // A failure to delete the leftover installer is ignored and does not stop preferences from
        // loading.
        try {
            // get rid of any old msi installers we may have left around
            if(File.Exists(folder + "\\MobileSheetsCompanion.msi"))
                File.Delete(folder + "\\MobileSheetsCompanion.msi");
        }
        catch(Exception) {
        }

        bool writePrefs = true;

        string readPath = folder + "\\prefs.txt";
        if(File.Exists(readPath)) {
            using(StreamReader reader = new StreamReader(readPath)) {
                string line;
                
                if((line=reader.ReadLine()) != null) {
                    // An unparsable first line leaves the default source unchanged, because the
                    // cast runs only when TryParse succeeds.
                    int currDefaultType = 0;
                    if(Int32.TryParse(line,out currDefaultType))
                        _prefs._defaultSource = (Song.SourceType)currDefaultType;
                }

                if((line=reader.ReadLine()) != null)
                    _prefs._defaultArtist = line;

                if((line=reader.ReadLine()) != null)
                    _prefs._defaultAlbum = line;

		if((line=reader.ReadLine()) != null)
		    _prefs._defaultCustom = line;

                if((line=reader.ReadLine()) != null)
                    _prefs._defaultGenre = line;

                // TryParse writes straight into the field, so a non-numeric line sets the default
                // key to 0 rather than keeping its previous value. The storage location and
                // difficulty lines below behave the same way.
                if((line=reader.ReadLine()) != null)
                    Int32.TryParse(line,out _prefs._defaultKey);

                if((line=reader.ReadLine()) != null)
                    Int32.TryParse(line,out _prefs._defaultStorageLocation);

                // Only the exact lowercase text true gives true; any other text, including True,
                // gives false. The other flags follow the same rule.
                if((line=reader.ReadLine()) != null)
                    _prefs._defaultAddAfterConvert = line.Equals("true") ? true : false;

                if((line=reader.ReadLine()) != null) 
                    _updatesEnabled = line.Equals("true") ? true : false;

                if((line=reader.ReadLine()) != null)
                    Int32.TryParse(line,out _prefs._defaultDifficulty);

                // The version entry shows whether the file matches this build. Only an exact match
                // with VERSION skips the rewrite, so an unparsable or different value causes the
                // file to be rewritten from the values just read plus defaults.
                if((line=reader.ReadLine()) != null) {
                    int version = 0;
                    Int32.TryParse(line, out version);
                    if(version == VERSION) {
                        writePrefs = false;
                    }
                }

                // This entry comes after the version entry, so a file that ends before it keeps
                // the default.
                if((line=reader.ReadLine()) != null)
                    _prefs._defaultCreateSubDirs= line.Equals("true") ? true : false;

                reader.Close();
            }
        }

        // The dialog is only created here. It is shown in Window_Loaded, because WPF accepts a
        // window as owner only after that window has been shown.
        if(writePrefs) {
            _whatsNewDlg = new WhatsNewDialog();
            CreatePreferences();
        }

        updatesMenuItem.IsChecked = _updatesEnabled;
        previewMenuItem.IsChecked = Settings._previewImages;

        // IgnoreArticles defaults to true when the key is absent. If the document does not open,
        // the setting and its menu check keep their current values.
        PreferenceDocument doc = new PreferenceDocument("main");
        if(doc.Open(false)) {
            LibraryStorage.Settings._ignoreArticles = doc.GetBoolean("IgnoreArticles",true);
            ignoreArticlesMenuItem.IsChecked = LibraryStorage.Settings._ignoreArticles;
        }

	// A stored address that fails to parse falls back to the built-in default address. Both paths
	// use the default send port, not the configured Wi-Fi port.
	PreferenceDocument connDoc = new PreferenceDocument("connection_settings");
	if(connDoc.Open(false)) {
	    string tabletIP = connDoc.GetString("ManualTabletIPAddress","192.168.0.1");
	    IPAddress ipaddress = null;
	    if(IPAddress.TryParse(tabletIP,out ipaddress)) {
		Settings._manualTabletIP = new IPEndPoint(ipaddress,LibraryStorage.Settings.DEFAULT_SEND_PORT);
	    }
	    else {
		Settings._manualTabletIP = new IPEndPoint(IPAddress.Parse("192.168.0.1"),LibraryStorage.Settings.DEFAULT_SEND_PORT);
	    }

	    // SyncMode is stored as the enum's integer, and the current mode is kept when it is
	    // absent. The menu states follow from it: USB mode enables the USB reconnect item, and
	    // Wi-Fi mode enables manual connect.
	    Settings._syncMode = (Settings.ConnectionType)connDoc.GetInt("SyncMode",(int)Settings._syncMode);
	    connectUSBMenuItem.IsChecked = (Settings._syncMode == Settings.ConnectionType.USB);
	    connectOverUsbItem.IsEnabled = (Settings._syncMode == Settings.ConnectionType.USB);
	    manualConnectMenuItem.IsEnabled = (Settings._syncMode == Settings.ConnectionType.Wifi);
	}
    }

    /// <summary>
    /// Writes the fields in exactly the order ReadPreferences reads them, with VERSION in its slot,
    /// so the next start does not rewrite the file again. A write failure is reported by a message
    /// box and otherwise ignored.
    /// </summary>
    public void CreatePreferences() {
        try {
            string filePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MobileSheetsCompanion\\prefs.txt";
            using(TextWriter tw = new StreamWriter(filePath)) {
                tw.WriteLine((int)_prefs._defaultSource);
                tw.WriteLine(_prefs._defaultArtist);
                tw.WriteLine(_prefs._defaultAlbum);
                tw.WriteLine(_prefs._defaultCustom);
                tw.WriteLine(_prefs._defaultGenre);
                tw.WriteLine(_prefs._defaultKey);
                tw.WriteLine(_prefs._defaultStorageLocation);
                tw.WriteLine(_prefs._defaultAddAfterConvert ? "true" : "false");
                tw.WriteLine(_updatesEnabled ? "true" : "false");
                tw.WriteLine(_prefs._defaultDifficulty);
                tw.WriteLine(VERSION);
                tw.WriteLine(_prefs._defaultCreateSubDirs ? "true" : "false");
                tw.Flush();
                tw.Close();
            }            
        }
        catch(Exception) {
            MessageBox.Show("Unable to write preferences file. Preferences have not been saved","Unable to Write to Preference File");
        }
    }

    void songListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Hit-tests at the mouse position and walks up the visual tree to the enclosing
        // ListViewItem. Double-clicks on headers or empty space find none and open no window.
        HitTestResult r = VisualTreeHelper.HitTest(songListView, e.GetPosition(songListView));
        DependencyObject obj = r.VisualHit;
        while (obj != null)
        {
            if (obj is ListViewItem)
                break;
            obj = VisualTreeHelper.GetParent(obj);
        }

        if (obj != null) {
            // The row container's Content is the Song itself, because the list's ItemsSource is
            // _displayList.
            Song song = (Song)((ListViewItem)obj).Content;

            // open up the ManageSongWindow for this song
            ManageSongWindow dlg = new ManageSongWindow(_ldm, song, null, _connectionHandler, this, _prefs,false);
            dlg.Owner = this;
            // we close before we constructor finishes if invalid
            if (dlg.IsValid)
                dlg.Show();
        }
    }

    /// <summary>
    /// Null until the tablet answers RequestMusicLibrary through OnMusicLibraryTransferred.
    /// </summary>
    private List<MusicLibraryEntry> _musicEntries;

    public List<MusicLibraryEntry> MusicEntries {
        get {
            return _musicEntries;
        }
    }

    public LibraryDataManager LDM {
        get {
            return _ldm;
        }
    }

    public void InitializeMusicLibrary() {
        _connectionHandler.RequestMusicLibrary();
    }

    public void OnMusicLibraryTransferred(List<MusicLibraryEntry> libraryList) {
        _musicEntries = libraryList;
    }

    /// <summary>
    /// Rebuilds _displayList from every library song that passes the source filter, ignoring the
    /// search text. With no library loaded, the list is left empty.
    /// </summary>
    public void CopyList() {
        _displayList.Clear();
        if (_ldm != null) {
            foreach (Song song in _ldm.Songs) {
                if (_showAll || song.Source == _source)
                    _displayList.Add(song);
            }
        }
    }

    /// <summary>
    /// Uses the same tree walk as the double-click handler. The clicked row becomes the selected
    /// item, or the selection clears on empty space, and the song-specific menu items are enabled
    /// only when a row was hit. Swap PDF also requires that song to be a PDF.
    /// </summary>
    private void songListView_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        HitTestResult r = VisualTreeHelper.HitTest(songListView, e.GetPosition(songListView));
        DependencyObject obj = r.VisualHit;
        while (obj != null) {
            if (obj is ListViewItem)
                break;
            obj = VisualTreeHelper.GetParent(obj);
        }

        songListView.SelectedItem = obj != null ? ((ListViewItem)obj).Content : null;

        editSongMenuItem.IsEnabled = obj != null;
        copySongMenuItem.IsEnabled = obj != null;
        deleteSongMenuItem.IsEnabled = obj != null;
        addSongToPLMenuItem.IsEnabled = obj != null;
        addSongToColMenuItem.IsEnabled = obj != null;
        swapPdfMenuItem.IsEnabled = obj != null && ((Song)((ListViewItem)obj).Content).IsPdf;

        songListContext.IsOpen = true;
    }

    private void addNewMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // don't allow free version to go past the song limit
        if (!Settings._isPaid && _ldm.Songs.Count >= Settings._maxSongsAllowed) {
                MessageBox.Show("The free version only allows " + Settings._maxSongsAllowed + " total songs in your library. Upgrade to the paid version to have an unlimited number of songs.", "Maximum Song Limit Reached", MessageBoxButton.OK);
            return;
        }

        new ManageSongWindow(_ldm ,new ManageSongWindow.AddNewSongDelegate(AddNewSong), _connectionHandler,this,_prefs) 
        { Owner=this }.Show();
    }

    /// <summary>
    /// Each selected song is added to the setlist in memory and to the SetlistSong table locally,
    /// and the database is sent to the tablet once after the loop. If an insert fails the method
    /// stops: songs already handled stay added locally, and no transfer starts.
    /// </summary>
    private void addSongToPLMenuItem_Click(object sender, RoutedEventArgs e)
    {
        AddToSetlistDlg dlg = new AddToSetlistDlg(_ldm);
        dlg.Owner = this;
        if(dlg.ShowDialog() == true) {
            Setlist addTo = dlg.SelectedObject;
            foreach (object obj in songListView.SelectedItems) {
                Song item = (Song)obj;
                addTo.Songs.Add(item);
                setlistControl.AddSong(addTo,item);

                // don't send over the wire, we want to send all at once
                if(!_ldm.SendSQLCommand("INSERT INTO SetlistSong (SetlistId,SongId) VALUES (@setlistId,@songId)", new String[] { "@setlistId", "@songId" }, new Object[] { addTo.Id, item.Id })) {
                    MessageBox.Show("Error adding song \"" + item.Title + "\" to setlist", "Error Adding Song", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
            }
            _connectionHandler.TransferDatabase(new TaskProgress("Transferring setlist changes",1,this,true));
        }
    }

    /// <summary>
    /// Follows the same flow as the setlist handler, using the CollectionSong table and the
    /// collection control.
    /// </summary>
    private void addSongToColMenuItem_Click(object sender, RoutedEventArgs e)
    {
        AddToCollectionDlg dlg = new AddToCollectionDlg(_ldm);
        dlg.Owner = this;
        if(dlg.ShowDialog() == true) {
            Collection addTo = dlg.SelectedObject;
            foreach (object obj in songListView.SelectedItems) {
                Song item = (Song)obj;
                addTo.Songs.Add(item);
                collectionControl.AddSong(addTo,item);

                if(!_ldm.SendSQLCommand("INSERT INTO CollectionSong (CollectionId,SongId) VALUES (@collectionId,@songId)", new String[] { "@collectionId", "@songId" }, new Object[] { addTo.Id, item.Id })) {
                    MessageBox.Show("Error adding song \"" + item.Title + "\" to collection", "Error Adding Song", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
            }

            // transfer the DB
            _connectionHandler.TransferDatabase(new TaskProgress("Transferring collection changes",1,this,true));
        }
    }

    /// <summary>
    /// Opens one edit window for each selected song.
    /// </summary>
    private void editSongMenuItem_Click(object sender, RoutedEventArgs e)
    {
        foreach(object obj in songListView.SelectedItems) {
            Song item = (Song)obj;
            ManageSongWindow dlg = new ManageSongWindow(_ldm, item, null, _connectionHandler, this, _prefs,false);
            dlg.Owner = this;
            // we close before we constructor finishes if invalid
            if (dlg.IsValid)
                dlg.Show();
        }
    }

    /// <summary>
    /// The copy window receives AddNewSong as its callback and true as its last argument, where the
    /// edit handlers pass null and false.
    /// </summary>
    private void copySongMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // don't allow free version to go past the song limit
        if (!Settings._isPaid && _ldm.Songs.Count >= Settings._maxSongsAllowed) {
                MessageBox.Show("The free version only allows " + Settings._maxSongsAllowed + " total songs in your library. Upgrade to the paid version to have an unlimited number of songs.", "Maximum Song Limit Reached", MessageBoxButton.OK);
            return;
        }

        // note, this takes the first song only if multiple are selected
        // with a copy, this is probably what we want.
        object obj = songListView.SelectedItem;
        if(obj != null) {
            Song item = (Song)obj;

            ManageSongWindow dlg = new ManageSongWindow(_ldm, item, new ManageSongWindow.AddNewSongDelegate(AddNewSong), _connectionHandler, this, _prefs, true);
            dlg.Owner = this;
            // we close before we constructor finishes if invalid
            if (dlg.IsValid)
                dlg.Show();
        }
    }

    /// <summary>
    /// Modal, and acts only on the first selected song; the context menu enables it only for PDF
    /// songs.
    /// </summary>
    private void swapPdfMenuItem_Click(object sender, RoutedEventArgs e) {
        object obj = songListView.SelectedItem;
        if(obj != null) {
            Song item = (Song)obj;

            SwapPdfDialog dlg = new SwapPdfDialog(item,_ldm,_connectionHandler);
            dlg.Owner = this;
            dlg.ShowDialog();
        }
    }

    /// <summary>
    /// After confirmation, each song is removed from the library, the visible list and both side
    /// controls. Its images on the tablet are deleted only when the dialog's option is checked. One
    /// database transfer at the end carries all the deletions.
    /// </summary>
    private void deleteSongMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ConfirmDeleteDialog cfDlg = new ConfirmDeleteDialog();
        cfDlg.Owner = this;

        if(cfDlg.ShowDialog() == false)
            return;

        bool clearImages = cfDlg.DeleteImages;

        // do this on a copy, we delete the elements in the actual list while we iterate the selected items!
        List<Song> toDelete = new List<Song>();
        foreach(object obj in songListView.SelectedItems) {
            toDelete.Add((Song)obj);
        }

        foreach(Song item in toDelete) {
            // delete the song image
            if(clearImages) {
                // we don't have to change the database, because we're deleting the song
                _connectionHandler.DeleteSongImages(item.Id);
            }

            _ldm.RemoveSong(item);
            _displayList.Remove(item);
            setlistControl.RemoveSong(item);
            collectionControl.RemoveSong(item);
        }

        // transfer the DB
        TaskProgress prog = new TaskProgress("Sending Database",1,this,true);
        _connectionHandler.TransferDatabase(prog);
    }

    /// <summary>
    /// Accepts a drop only when every dropped path ends in an accepted three-character suffix,
    /// compared in lowercase: jpg, gif, bmp, pdf, png, or .fh for the two-letter extension.
    /// Example: a.PNG with b.pdf allows a copy, while adding c.txt refuses the whole drop.
    /// </summary>
    private void songListView_DragEnter(object sender, DragEventArgs e)
    {
        if(e.Data.GetDataPresent(DataFormats.FileDrop)) {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            foreach(string fileName in files) {
                string ext = fileName.Substring(fileName.Length - 3,3).ToLower();
                if(ext != "jpg" && ext != "gif" && ext != "bmp" && ext != "pdf" && ext != "png" && ext != ".fh") {
                    e.Effects = DragDropEffects.None;                    
                    return;
                }
            } 
            e.Effects = DragDropEffects.Copy;    
        }
        else {
            e.Effects = DragDropEffects.None;
        }
    }

    /// <summary>
    /// Groups dropped files into add-song windows. Consecutive images collect into one window, each
    /// PDF gets its own window, and the files produced from each .fh file share one window. Pending
    /// images are flushed into their own window before a PDF or .fh window opens. Example: a.png,
    /// b.png, c.pdf, d.jpg opens windows for [a, b], [c] and [d]. Files with other suffixes are
    /// skipped.
    /// </summary>
    private void songListView_Drop(object sender, DragEventArgs e)
    {
        // don't allow free version to go past the song limit
        if (!Settings._isPaid &&  _ldm.Songs.Count >= Settings._maxSongsAllowed) {
            MessageBox.Show("The free version only allows " + Settings._maxSongsAllowed + " total songs in your library. Upgrade to the paid version to have an unlimited number of songs.", "Maximum Song Limit Reached", MessageBoxButton.OK);
            return;
        }

        try {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            List<string> fileName = new List<string>();

            foreach(string file in files) {
                string ext = file.Substring(file.Length - 3,3).ToLower();
                if(ext != "jpg" && ext != "gif" && ext != "bmp" && ext != "pdf" && ext != "png" && ext != ".fh") {
                    continue;
                }

                if(ext == "pdf") {
                    ManageSongWindow dlgWindow = null;
                    
                    if(fileName.Count > 0) {
                        dlgWindow = new ManageSongWindow(_ldm, fileName, new ManageSongWindow.AddNewSongDelegate(AddNewSong), _connectionHandler, this, _prefs);
                        dlgWindow.Owner = this;
                        dlgWindow.Show();
                        // A new list is started instead of clearing this one, because this list
                        // object was just passed to the window that opened.
                        fileName = new List<string>();
                    }
                    fileName.Add(file);
                    dlgWindow = new ManageSongWindow(_ldm, fileName, new ManageSongWindow.AddNewSongDelegate(AddNewSong), _connectionHandler, this, _prefs);
                    dlgWindow.Owner = this;
                    dlgWindow.Show();
                    fileName = new List<string>();
                    continue;
                }

                if(ext == ".fh") {
                    // All paths returned by ConvertFreehandFile go into a single window.
                    List<string> files_fh = FileUtils.ConvertFreehandFile(file);
                    ManageSongWindow dlgWindow = null;
                    
                    if(fileName.Count > 0) {
                        dlgWindow = new ManageSongWindow(_ldm, fileName, new ManageSongWindow.AddNewSongDelegate(AddNewSong), _connectionHandler, this, _prefs);
                        dlgWindow.Owner = this;
                        dlgWindow.Show();
                        fileName = new List<string>();
                    }
                    fileName.AddRange(files_fh);
                    dlgWindow = new ManageSongWindow(_ldm, fileName, new ManageSongWindow.AddNewSongDelegate(AddNewSong), _connectionHandler, this, _prefs);
                    dlgWindow.Owner = this;
                    dlgWindow.Show();
                    fileName = new List<string>();
                    continue;
                }
        
                fileName.Add(file);
            }
    
                
            // Marks the drop as handled so that parent elements do not process it again.
            e.Handled = true;

            if(fileName.Count == 0)
                return;

            ManageSongWindow dlg = new ManageSongWindow(_ldm, fileName, new ManageSongWindow.AddNewSongDelegate(AddNewSong), _connectionHandler, this, _prefs);
            dlg.Owner = this;
	    dlg.Show();
        }
        catch(Exception) {
	    MessageBox.Show(Application.Current.MainWindow,"Drag drop operation failed");
        }
    }

    /// <summary>
    /// Callback from the add and copy windows; a null song means nothing was added. This method
    /// does not add the song to _ldm. It updates the visible list and both side controls, reapplies
    /// the last sort and refreshes the count label.
    /// </summary>
    public void AddNewSong(Song song){
        if(song == null) {
            return;
        }

        _displayList.Add(song);
        setlistControl.AddNewSong(song);
        collectionControl.AddNewSong(song);
        Sort(_lastSortColumn,_lastDirection);

        if(lbSongCount != null)
            lbSongCount.Content = _displayList.Count.ToString();
    }

    /// <summary>
    /// Handles clicks that bubble up from column headers and ignores the padding header to the
    /// right of the last column. A new header starts ascending, and repeated clicks on the same
    /// header toggle the direction. Example: Title, Title, Artist gives Title ascending, Title
    /// descending, then Artist ascending.
    /// </summary>
    void songListView_Click(object sender, RoutedEventArgs e) {
        GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;
        if(headerClicked != null && headerClicked.Role != GridViewColumnHeaderRole.Padding) {
            ListSortDirection direction;
            if(headerClicked != _lastHeaderClicked) {
                direction = ListSortDirection.Ascending;
            } else {
                if(_lastDirection == ListSortDirection.Ascending) {
                    direction = ListSortDirection.Descending;
                } else {
                    direction = ListSortDirection.Ascending;
                }
            }

            string sortColumnName = headerClicked.Column.Header as string;
            // The visible header text differs from the name ListSorter recognises, so it is mapped
            // before sorting and before being stored in _lastSortColumn.
            if(sortColumnName.Equals("Album/Book"))
                sortColumnName = "Book";
            Sort(sortColumnName, direction);
            _lastSortColumn = sortColumnName;

            // The arrow template from the window's resources marks the active column and
            // direction.
            if(direction == ListSortDirection.Ascending) {
                headerClicked.Column.HeaderTemplate =
                  Resources["HeaderTemplateArrowUp"] as DataTemplate;
            }
            else {
                headerClicked.Column.HeaderTemplate =
                  Resources["HeaderTemplateArrowDown"] as DataTemplate;
            }

            // Remove arrow from previously sorted header 
            if(_lastHeaderClicked != null && _lastHeaderClicked != headerClicked) {
                _lastHeaderClicked.Column.HeaderTemplate = null;
            }

            _lastHeaderClicked = headerClicked;
            _lastDirection = direction;
        }
    }

    /// <summary>
    /// Reapplies the remembered column and direction.
    /// </summary>
    public void Sort() {
        Sort(_lastSortColumn,_lastDirection);
    }

    private void Sort(string sortBy, ListSortDirection direction) {
        // The default view of an ObservableCollection is a ListCollectionView, which makes the
        // cast valid. A new comparer is installed on each call, and Refresh reorders the rows.
        ListCollectionView dataView = (ListCollectionView)CollectionViewSource.GetDefaultView(songListView.ItemsSource);

        ListSorter sorter = new ListSorter(sortBy,direction);
        dataView.CustomSort = sorter;

        dataView.Refresh();
    }

    #region ListSorting
    /// <summary>
    /// Compares two Songs by one column and flips the sign for descending order. A name it does not
    /// recognise leaves _column at its default, SourceType, the enum's first member.
    /// </summary>
    private class ListSorter : System.Collections.IComparer {
        private enum ListColumn
        {
            SourceType,
            Title,
            Artist,
            Book,
            Genre,
            Pages,
            Key,
            Difficulty,
            Custom,
            Files
        }

        private ListColumn _column;
        private ListSortDirection _direction;

        public ListSorter(string sortBy, ListSortDirection direction) {
            _direction = direction;
            
            if(sortBy.Equals("Source Type"))
                _column = ListColumn.SourceType;
            else if(sortBy.Equals("Title"))
                _column = ListColumn.Title;
            else if(sortBy.Equals("Artist"))
                _column = ListColumn.Artist;
            else if(sortBy.Equals("Book"))
                _column = ListColumn.Book;
            else if(sortBy.Equals("Genre"))
                _column = ListColumn.Genre;
            else if(sortBy.Equals("Pages"))
                _column = ListColumn.Pages;
            else if(sortBy.Equals("Key"))
                _column = ListColumn.Key;
            else if(sortBy.Equals("Difficulty"))
                _column = ListColumn.Difficulty;
            else if(sortBy.Equals("Custom"))
                _column = ListColumn.Custom;
            else if(sortBy.Equals("Files"))
                _column = ListColumn.Files;
        }

        /// <summary>
        /// Null or non-Song items go last in ascending order and first in descending order. Each
        /// column result is multiplied by 1 or -1. Example: Pages 3 against 5 gives -1 ascending
        /// and 1 descending.
        /// </summary>
        public int Compare(object obj1,object obj2) {
            Song song1 = obj1 as Song;
            Song song2 = obj2 as Song;
            if(song1 == null && song2 == null)
                return 0;

            if(song1 == null)
                return _direction == ListSortDirection.Ascending ? 1 :  -1;

            if(song2 == null)
                return _direction == ListSortDirection.Ascending ? -1 :  1;

            switch(_column) {
                case ListColumn.SourceType:
                    return(String.Compare(song1.SourceTypeString,song2.SourceTypeString,StringComparison.CurrentCultureIgnoreCase) *
                                     (_direction == ListSortDirection.Ascending ? 1 : -1));

                case ListColumn.Title:
                    // When articles are ignored, the Title case compares the stored SortableTitle.
                    // The Book case has no such property, so it calls GetSortableTitle on both
                    // books for every comparison.
                    if(LibraryStorage.Settings._ignoreArticles) {
                        return(String.Compare(song1.SortableTitle,song2.SortableTitle,StringComparison.CurrentCultureIgnoreCase) *
                                         (_direction == ListSortDirection.Ascending ? 1 : -1));
                    }
                    else {
                        return(String.Compare(song1.Title,song2.Title,StringComparison.CurrentCultureIgnoreCase) *
			       (_direction == ListSortDirection.Ascending ? 1 : -1));
                    }
                case ListColumn.Artist:
                    return(String.Compare(song1.Artist,song2.Artist,StringComparison.CurrentCultureIgnoreCase) *
                                     (_direction == ListSortDirection.Ascending ? 1 : -1));

                case ListColumn.Book:
                    if(LibraryStorage.Settings._ignoreArticles) {
                        return(String.Compare(Song.GetSortableTitle(song1.Book),Song.GetSortableTitle(song2.Book),StringComparison.CurrentCultureIgnoreCase) *
                                         (_direction == ListSortDirection.Ascending ? 1 : -1));
                    }
                    else {
                        return(String.Compare(song1.Book,song2.Book,StringComparison.CurrentCultureIgnoreCase) *
			       (_direction == ListSortDirection.Ascending ? 1 : -1));
                    }
                case ListColumn.Genre:
                    return(String.Compare(song1.Genre,song2.Genre,StringComparison.CurrentCultureIgnoreCase) *
                                     (_direction == ListSortDirection.Ascending ? 1 : -1));

                case ListColumn.Pages:
                    int num = song1.Pages;
                    return num.CompareTo(song2.Pages) * (_direction == ListSortDirection.Ascending ? 1 : -1);
                
                // Key and file names are compared ordinally, ignoring case, while the other text
                // columns use the current culture.
                case ListColumn.Key:
                    return(String.Compare(song1.KeyText,song2.KeyText,StringComparison.OrdinalIgnoreCase) *
                                     (_direction == ListSortDirection.Ascending ? 1 : -1));

                case ListColumn.Difficulty:
                    return song1.Difficulty.CompareTo(song2.Difficulty) * (_direction == ListSortDirection.Ascending ? 1 : -1);

                // A null Custom value is placed like a null song: last when ascending, first when
                // descending.
                case ListColumn.Custom:
                    if(song1.Custom == null && song2.Custom == null)
                        return 0;

                    if(song1.Custom == null)
                        return _direction == ListSortDirection.Ascending ? 1 :  -1;

                    if(song2.Custom == null)
                        return _direction == ListSortDirection.Ascending ? -1 :  1;

                    return(String.Compare(song1.Custom,song2.Custom,StringComparison.CurrentCultureIgnoreCase) *
                                     (_direction == ListSortDirection.Ascending ? 1 : -1));

                case ListColumn.Files:
                    return(String.Compare(song1.ImagesString,song2.ImagesString,StringComparison.OrdinalIgnoreCase) *
                                     (_direction == ListSortDirection.Ascending ? 1 : -1));
                default:
                    return 0;
            }
        }
    }
    #endregion

    /// <summary>
    /// Index 0 shows all sources, and the other indexes select one Song.SourceType. Indexes 0 and 1
    /// both set SheetMusic; index 0 also turns _showAll back on. Reselecting index 0 while all
    /// sources are already shown returns without refiltering.
    /// </summary>
    private void sourceTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        if(_showAll && sourceTypeCombo.SelectedIndex == 0) {
            return;
        }            

        _showAll = false;

        switch(sourceTypeCombo.SelectedIndex) {
            case 0:
                _source = Song.SourceType.SheetMusic;
                _showAll = true;
                break;
            case 1:
                _source = Song.SourceType.SheetMusic;
                break;
            case 2:
                _source = Song.SourceType.Tab;
                break;
            case 3:
                _source = Song.SourceType.Lyrics;
                break;
            case 4:
                _source = Song.SourceType.Chords;
                break;
            case 5:
                _source = Song.SourceType.LeadSheet;
                break;
            case 6:
                _source = Song.SourceType.Charts;
                break;
            case 7:
                _source = Song.SourceType.Other;
                break;
        }

        FilterList();
    }

    /// <summary>
    /// Empty search text restores the source-filtered list. Otherwise both the search text and each
    /// field are lowered and tested as substrings, across the columns chosen by _filter. The
    /// continue statements keep a song from being added twice when several columns match. Example:
    /// with All selected and search text 3, a song with difficulty 13 matches through its
    /// difficulty text.
    /// </summary>
    private void FilterList() {
        if(searchText.Text.Length == 0) {
            CopyList();
            songListView.ItemsSource = _displayList;
            if(lbSongCount != null)
                lbSongCount.Content = _displayList.Count.ToString();
        }
        else {
            string searchStr = searchText.Text.ToLower();
            _displayList.Clear();
            // go through all the songs of the chosen source, check fields
            foreach(Song song in _ldm.Songs) {
                if(!_showAll && song.Source != _source)
                    continue;
                if(_filter == FilterColumn.All || _filter == FilterColumn.Title) {
                    if(song.Title.ToLower().Contains(searchStr)) {
                        _displayList.Add(song);
                        continue;
                    }
                }
                if(_filter == FilterColumn.All || _filter == FilterColumn.Artist) {
                    if(song.Artist.ToLower().Contains(searchStr)) {
                        _displayList.Add(song);
                        continue;
                    }
                }
                if(_filter == FilterColumn.All || _filter == FilterColumn.Album) {
                    if(song.Book.ToLower().Contains(searchStr)) {
                        _displayList.Add(song);
                        continue;
                    }
                }
                if(_filter == FilterColumn.All || _filter == FilterColumn.Genre) {
                    if(song.Genre.ToLower().Contains(searchStr)) {
                        _displayList.Add(song);
                        continue;
                    }
                }
                if(_filter == FilterColumn.All || _filter == FilterColumn.Key) {
                    if(song.KeyText.ToLower().Contains(searchStr)) {
                        _displayList.Add(song);
                        continue;
                    }
                }
                if(_filter == FilterColumn.All || _filter == FilterColumn.Difficulty) {
                    int diff = song.Difficulty;
                    if(diff.ToString().ToLower().Contains(searchStr)) {
                        _displayList.Add(song);
                        continue;
                    }
                }	    
		// A null Custom field is skipped instead of being lowered.
		if(_filter == FilterColumn.All || _filter == FilterColumn.Custom) {
		    if(song.Custom != null && song.Custom.ToLower().Contains(searchStr)) {
			_displayList.Add(song);
			continue;
		    }
		}
            }
            lbSongCount.Content = _displayList.Count.ToString();
        }
    }

    private void searchText_TextChanged(object sender, TextChangedEventArgs e) {
       FilterList();
    }

    private void searchByCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        // The selected index maps directly onto FilterColumn, and a new column refilters at once.
        _filter = (FilterColumn)searchByCombo.SelectedIndex;
        FilterList();
    }

    /// <summary>
    /// Closes the tablet connection, removes the temp directory, then Environment.Exit ends the
    /// process, including a still-running update-check thread.
    /// </summary>
    private void Window_Closed(object sender, EventArgs e) {
        _connectionHandler.Disconnect();
        DeleteTempDirectory();
        Environment.Exit(0);
    }

    /// <summary>
    /// Called during Wi-Fi discovery. It relies on _connectionDialog, which exists only in Wi-Fi
    /// mode.
    /// </summary>
    public void OnTabletFound(int isPaid, string name, IPEndPoint ep) {
        _connectionDialog.AddTablet(isPaid,name,ep);
    }

    /// <summary>
    /// Control updates go through Dispatcher.Invoke, which waits for the UI thread, so this method
    /// works from any thread. The bar gets a range of 2 and advances once before and once after
    /// ConnectToTablet, so it reads 1 of 2 while the connection is made. The paid flag from
    /// discovery is stored now and overwritten later by OnSettingsReported.
    /// </summary>
    public void ConnectToTablet(bool isPaid,string name,IPEndPoint ep) {
        // Case-insensitive name check. The flag is later passed to PopulateLibraryObjects.
        _isNook = name.IndexOf("NOOK" ,StringComparison.OrdinalIgnoreCase) >= 0;
        transferProgress.Dispatcher.Invoke(new Action<double>(SetProgressRange),2);
        transferLabel.Dispatcher.Invoke(m_setProgTextDel,"Connecting to " + name);
        transferProgress.Dispatcher.Invoke(m_advanceProgDel);
        Settings._isPaid = isPaid;
        _connectionHandler.ConnectToTablet(ep);
        transferProgress.Dispatcher.Invoke(m_advanceProgDel);
        disconnectMenuItem.Dispatcher.Invoke(new Action<bool>(EnableMenuItems),true);
    }

    /// <summary>
    /// Manual connect is offered only while disconnected and while the USB reconnect item is
    /// unchecked.
    /// </summary>
    public void EnableMenuItems(bool connected) {
	disconnectMenuItem.IsEnabled = connected;
	manualConnectMenuItem.IsEnabled = (!connected && !connectOverUsbItem.IsChecked);
    }

    public void EnableDisconnect() {
        disconnectMenuItem.IsEnabled = true;
    }

    /// <summary>
    /// When called off the UI thread, it re-posts itself with BeginInvoke, so the change happens
    /// later and without waiting. SetProgressText follows the same pattern.
    /// </summary>
    public void SetProgressRange(double range) {
        if(Thread.CurrentThread != transferProgress.Dispatcher.Thread) {
            transferProgress.Dispatcher.BeginInvoke(new Action<double>(SetProgressRange),range);
            return;
        }
        transferProgress.Maximum = range;
    }

    /// <summary>
    /// Adds one step and has no thread check of its own; ConnectToTablet and manual connect call it
    /// through the dispatcher.
    /// </summary>
    public void AdvanceProgress() {
        transferProgress.Value += 1;
    }

    public void ResetProgress() {
        transferProgress.Value = 0;
    }

    public void SetProgressText(string text) {
        if(Thread.CurrentThread != transferProgress.Dispatcher.Thread) {
            transferLabel.Dispatcher.BeginInvoke(new Action<string>(SetProgressText),text);
            return;
        }
        transferLabel.Content = text;
    }

    /// <summary>
    /// Set from the tablet name when connecting and by OnSettingsReported; a manual connection
    /// starts with false until the settings arrive.
    /// </summary>
    private bool _isNook = false;
    /// <summary>
    /// Set by CheckForBackupDatabase, and cleared by Initialize after the first restore attempt.
    /// </summary>
    public bool _restoreDatabase = false;

    /// <summary>
    /// Overwrites the paid flag with what the tablet reports. If the tablet name contains the
    /// marker checked here, AddNookPragma is also called on the current library manager.
    /// </summary>
    public void OnSettingsReported(bool isPaid,string tabletName) {
        Settings._isPaid = isPaid;

        _isNook = tabletName.IndexOf("NOOK",StringComparison.OrdinalIgnoreCase) >= 0;

	if(_isNook) {
	    _ldm.AddNookPragma();
	}
    }

    private WhatsNewDialog _whatsNewDlg;

    /// <summary>
    /// Initialize has to run on the UI thread. From another thread it is invoked synchronously, so
    /// the caller waits until the library is loaded.
    /// </summary>
    public void OnDatabaseCopied() {
	if(Thread.CurrentThread != songListView.Dispatcher.Thread) {
            songListView.Dispatcher.Invoke(new Action(Initialize));
	    return;
	}
	Initialize();
    }

    /// <summary>
    /// Loads the copied database into a new LibraryDataManager, first restoring the backup over it
    /// if the user asked for that at startup. It then fills the song list and the side controls and
    /// enables the library menus. A failed parse shows the error and disconnects before any control
    /// is enabled. Any other exception is shown as a message, and the window stays in whatever
    /// state it had reached.
    /// </summary>
    private void Initialize() {
	try {
            disconnectMenuItem.Dispatcher.Invoke(new Action(EnableDisconnect));
	    ResetProgress();
	    transferLabel.Content = "Ready";

	    _ldm = new LibraryDataManager(SocketConnector._ver);

	    if(_restoreDatabase) {
                try {
                    string path = DBManager.GetDatabasePath();
                    // Overwrites the freshly copied database file with the backup before
                    // PopulateLibraryObjects reads it.
                    File.Copy(path + "_backup",path,true);
                }
                catch(Exception) {
                    MessageBox.Show("The database restore has failed","Failed to restore",MessageBoxButton.OK,MessageBoxImage.Warning);
                }
                // the backup is restored on the first connection only
                _restoreDatabase = false;
	    }

	    // populate the list
	    if(!_ldm.PopulateLibraryObjects(true,_isNook)) {
		MessageBox.Show(Application.Current.MainWindow,"Unable to parse configuration from database: " + _ldm.LastError,"Database read error",MessageBoxButton.OK,MessageBoxImage.Error);
		_connectionHandler.Disconnect();
		return;
	    }

	    CopyList();
	    songListView.ItemsSource = _displayList;
	    setlistControl.Initialize(_ldm,this,_connectionHandler);
	    collectionControl.Initialize(_ldm,this,_connectionHandler);
	    tabControl.IsEnabled = true;
        backupLibraryMenuItem.IsEnabled = true;
        restoreLibraryMenuItem.IsEnabled = true;
        songListMenuItem.IsEnabled = true;
        batchImportMenuItem.IsEnabled = true;
	    messageBorder.Visibility = Visibility.Hidden;
	    _connectionHandler.CheckForSDCard();
	    if(lbSongCount != null)
		lbSongCount.Content = _displayList.Count.ToString();
	    // Reapplies the remembered sort, so a reconnect keeps the user's order.
	    Sort(_lastSortColumn,_lastDirection);
	}
	catch(Exception ex) {
	    MessageBox.Show("Error initializing: " + ex.ToString());
	}
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        _connectionHandler.Disconnect();
        DeleteTempDirectory();
        Environment.Exit(0);
    }

    /// <summary>
    /// Removes the whole application folder under roaming AppData, including the download folder
    /// used by CheckForNewVersion; prefs.txt lives in a different folder and is kept. Failures are
    /// ignored.
    /// </summary>
    protected void DeleteTempDirectory() {
        try {
            String baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Cynonix";
            if(Directory.Exists(baseDir))
                Directory.Delete(baseDir, true);
        }
        catch(Exception) {
        }
    }

    /// <summary>
    /// Manual disconnect. It clears the list and disables the library features like
    /// MyConnectionLost, but keeps the song count label and the temp directory.
    /// </summary>
    private void disconnectMenuItem_Click(object sender, RoutedEventArgs e) {
        _connectionHandler.Disconnect();
        _displayList.Clear();
        tabControl.IsEnabled = false;
        manualConnectMenuItem.IsEnabled = (Settings._syncMode == Settings.ConnectionType.Wifi);
        disconnectMenuItem.IsEnabled = false;
        batchImportMenuItem.IsEnabled = false;
        songListMenuItem.IsEnabled = false;
        backupLibraryMenuItem.IsEnabled = false;
        restoreLibraryMenuItem.IsEnabled = false;
        messageBorder.Visibility = Visibility.Visible;

        transferProgress.Value = 0;
        transferLabel.Dispatcher.BeginInvoke(m_setProgTextDel,"Not Connected to Tablet");

        setlistControl.OnDisconnect();
        collectionControl.OnDisconnect();
    }

    private void convertPdfItem_Click(object sender, RoutedEventArgs e) {
        // Opens the PDF conversion dialog on its own, with an empty second argument and the delete
        // option hidden.
        PdfConvertDlg dlg = new PdfConvertDlg(new Utility.ImagePreviewer(null,2500,2500,null,null,1,false,false,false),"");
        dlg.Owner = this;
        dlg.hideDeleteOption();
        dlg.ShowDialog();
    }

    /// <summary>
    /// Invokes MyConnectionLost synchronously on the UI thread, so a caller on the connection
    /// thread waits until the UI has been reset.
    /// </summary>
    public void OnConnectionLost() {
        this.Dispatcher.Invoke(new Action(MyConnectionLost),null);
    }

    /// <summary>
    /// Returns the window to its disconnected state. Exceptions from the side controls or from
    /// removing the directory are ignored, so they cannot interrupt the reset of the main controls
    /// done above.
    /// </summary>
    public void MyConnectionLost() {
        lbSongCount.Content = "";
        _displayList.Clear();
        tabControl.IsEnabled = false;
        manualConnectMenuItem.IsEnabled = (Settings._syncMode == Settings.ConnectionType.Wifi);
        disconnectMenuItem.IsEnabled = false;
        batchImportMenuItem.IsEnabled = false;
        songListMenuItem.IsEnabled = false;
        backupLibraryMenuItem.IsEnabled = false;
        restoreLibraryMenuItem.IsEnabled = false;
        messageBorder.Visibility = Visibility.Visible;

        transferProgress.Value = 0;
        transferLabel.Content = "Not Connected to Tablet";

        try {
            setlistControl.OnDisconnect();
            collectionControl.OnDisconnect();
            DeleteTempDirectory();
        }
        catch(Exception) {
        }
    }

    /// <summary>
    /// Always posts asynchronously, even from the UI thread, so the label changes only after
    /// current work returns to the dispatcher.
    /// </summary>
    public void SetText(string text) {
        transferLabel.Dispatcher.BeginInvoke(new Action<string>(MySetText),text);
    }

    protected void MySetText(string text) {
        transferLabel.Content = text;
    }

    /// <summary>
    /// The first task becomes current at once, and later ones wait in _taskList. The label and bar
    /// change only when UpdateTask is called.
    /// </summary>
    public void AddTask(TaskProgress task) {
        if(CurrentTask != null) {
            _taskList.Enqueue(task);
            return;
        }

        CurrentTask = task;
 
    }

    public void OnAboutClicked(object sender,RoutedEventArgs e) {
	AboutWindow about = new AboutWindow();
        about.Owner = this;
	about.Show();
    }

    /// <summary>
    /// Clears connection state in this order: paid flag, pending tasks, database, current task, and
    /// finally the UI reset through OnConnectionLost. The database is closed only if a library was
    /// ever loaded.
    /// </summary>
    public void OnDisconnect() {
        Settings._isPaid = false;

        _taskList.Clear();

        if(_ldm != null)
            _ldm.CloseDatabase();

        CurrentTask = null;

        OnConnectionLost();
    }

    /// <summary>
    /// Posts to the UI thread, which forwards the response to every open ManageSongWindow.
    /// </summary>
    public void OnSDCardResponse() {
        this.Dispatcher.BeginInvoke(new Action(MySDCardResponse));
    }

    public void MySDCardResponse() {
        // forward this to manage song windows
        foreach(Window window in Application.Current.Windows) {
            if(window is ManageSongWindow) {
                ((ManageSongWindow)window).OnSDCardResponse();
            }
        }
    }

    /// <summary>
    /// Marshals to the UI thread and shows the given task's text and progress. Once the bar reaches
    /// its Maximum, set by SetProgressRange, or the task is finished, it moves to the next queued
    /// task. Queued tasks already finished or at their last step are skipped, and when none remain
    /// the bar resets to Ready. Example: queue [A finished, B at 2 of 5] drops A and shows B's text
    /// at value 2. An exception drops the current task but keeps the queue.
    /// </summary>
    public void UpdateTask(TaskProgress task) {
        try {
            if(Thread.CurrentThread != this.Dispatcher.Thread) {
                this.Dispatcher.BeginInvoke(new Action<TaskProgress>(UpdateTask),task);
                return;
            }
            transferLabel.Content = task.DisplayedText;
            transferProgress.Value = task.Progress;

            if(transferProgress.Value == transferProgress.Maximum || task.IsFinished) {
                if(_taskList.Count > 0) {
                    CurrentTask = _taskList.Dequeue();

                    while(CurrentTask.IsFinished || CurrentTask.Progress == CurrentTask.MaximumSteps) {
                        if(_taskList.Count > 0) {
                            CurrentTask = _taskList.Dequeue();
                        }
                        else {
                            CurrentTask = null;
                            transferProgress.Value = 0;
                            transferLabel.Content = "Ready";
                            return;
                        }
                    }

                    transferLabel.Content = CurrentTask.DisplayedText;
                    transferProgress.Value = CurrentTask.Progress;
                } 
                else {
                    CurrentTask = null;
                    transferProgress.Value = 0;
                    transferLabel.Content = "Ready";
                }
            }
        }
        catch(Exception) {
            CurrentTask = null;
            transferProgress.Value = 0;
            transferLabel.Content = "Ready";
        }
    }

    /// <summary>
    /// Delete with a selected row runs the same path as the context menu, including the
    /// confirmation dialog; that handler does not use the null arguments.
    /// </summary>
    private void songListView_KeyUp(object sender, KeyEventArgs e) {
        if(e.Key == Key.Delete) {
            if(songListView.SelectedIndex == -1)
                return;
            deleteSongMenuItem_Click(null,null);
        }
    }

    /// <summary>
    /// Opens the manual in the default browser; a failure to start it is ignored.
    /// </summary>
    private void OnHelpClicked(object sender,RoutedEventArgs e) {
        try {
            System.Diagnostics.Process.Start("http://www.sheetvendor.example/mobilesheets/manual.html");
        }
        catch(Exception) {
        }
    }

    /// <summary>
    /// Runs synchronously on the UI thread, so the window waits for the download. It reports all
    /// three outcomes of CheckForNewVersion: a newer version number, -1 for up to date, and -2 when
    /// the check failed.
    /// </summary>
    private void OnCheckForUpdatesClicked(object sender,RoutedEventArgs e) {
        int newVer = CheckForNewVersion();
        if(newVer >= 0)
            DisplayNewVersionMessage(newVer);
        else if(newVer == -1)
            MessageBox.Show("MobileSheets Companion is up-to-date. No updates are available.");
        else
            MessageBox.Show("Unable to check for updates. Please check your internet connection and try again.");
    }

    /// <summary>
    /// A separate thread keeps the download from blocking startup.
    /// </summary>
    public void CheckForUpdates() {
        Thread thread = new Thread(BackgroundCheck);
        thread.Start();
    }

    /// <summary>
    /// Downloads a one-line text file into the temp folder and parses its first line as a version
    /// number. It returns that number only when it is larger than VERSION. It returns -1 when the
    /// number is not larger or the file is empty, and -2 when the download, file access or parse
    /// throws. Example: with VERSION as defined, 20000 returns 20000 and 9999 returns -1.
    /// </summary>
    public int CheckForNewVersion() {
        try {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Cynonix\\MobileSheetsCompanion";
    
            // create the folder if it doesn't exist
            if(!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            // download the file
            WebClient client = new WebClient();
            client.DownloadFile("http://www.sheetvendor.example/mobilesheets/latestVersion.txt",folder + "\\latestVersion.txt");

            // read in the number
            using(StreamReader reader = new StreamReader(folder + "\\latestVersion.txt")) {
                string line;
                if((line=reader.ReadLine()) != null) {
                    int newVer = Int32.Parse(line);
                    if(newVer > VERSION) {
                        return newVer;
                    }

                }
            }
        }
        catch(Exception) {
            // the check itself failed, which is not the same as no newer version
            return -2;
        }

        return -1;
    }

    /// <summary>
    /// Only a found update is reported, posted to the UI thread; up-to-date and failed checks stay
    /// silent at startup.
    /// </summary>
    public void BackgroundCheck() {
        try {
            int newVer = CheckForNewVersion();
            if(newVer >= 0)
                this.Dispatcher.BeginInvoke(new Action<int>(DisplayNewVersionMessage),newVer);
        }
        catch(Exception) {
        }
    }

    /// <summary>
    /// Splits the number as major*10000 + minor*100 + fix. Example: 20315 gives fix 15, minor
    /// (20300 % 10000) / 100 = 3 and major 2, so the title reads v2.3.15.
    /// </summary>
    public void DisplayNewVersionMessage(int ver) {
        try {
            int newFix = ver % 100;           
            int newMinor = (ver - newFix) % 10000 / 100;
            int newMajor = ver / 10000;

            string verText = "v" + newMajor + "." + newMinor + "." + newFix;

            MessageBoxResult result = MessageBox.Show("A newer version of the companion app is available. Would you like to download and install it now?","Companion App " + verText + " Available",MessageBoxButton.YesNo,MessageBoxImage.None);
            if(result == MessageBoxResult.Yes) {
                // download the new version and install it
                new InstallerDownloadDialog() { Owner = this }.Show();
            }
        }
        catch(Exception) {
        }
    }

    private void changeDefaultsMenuItem_Click(object sender, RoutedEventArgs e) {
        new PreferencesDialog(_prefs,_ldm,_updatesEnabled) { Owner=this }.ShowDialog();
    }

    /// <summary>
    /// Requires SocketConnector._ver of at least 30. The dialog is kept in backupDlg so the
    /// connection callbacks below can reach it.
    /// </summary>
    private void backupLibraryMenuItem_Click(object sender, RoutedEventArgs e) {
        if(SocketConnector._ver < 30) {
            MessageBox.Show("The new streaming library backup feature is only available for MobileSheets tablet version 3.0 and up. You will have to backup on the tablet until you update your tablet software version","Software Out of Date",MessageBoxButton.OK,MessageBoxImage.Warning);
            return;
        }
        backupDlg = new BackupDialog(_connectionHandler,this);
        backupDlg.Owner = this;
        backupDlg.ShowDialog();
    }

    /// <summary>
    /// These forwarders pass backup events from the connection to the backup dialog and do nothing
    /// until one has been opened.
    /// </summary>
    public void OnBackupTransferred() {
        if(backupDlg != null)
            backupDlg.OnBackupTransferred();
    }

    public void OnBackupNewFile(string path, string title, int totalBytes) {
        if(backupDlg != null)
            backupDlg.OnBackupNewFile(path,title,totalBytes);
    }

    public void OnBackupProgress(int kbRemaining,byte[] buf,int offset,int len) {
        if(backupDlg != null)
            backupDlg.OnBackupProgress(kbRemaining,buf,offset,len);
    }

    public void OnBackupProgress(double percent) {
        if(backupDlg != null)
            backupDlg.OnBackupProgress(percent);
    }

    public void OnBackupFailed() {
        if(backupDlg != null)
            backupDlg.OnBackupFailed();
    }

    /// <summary>
    /// Without a backup dialog the answer is false.
    /// </summary>
    public bool OnBackupNeedAudio() {
        if(backupDlg != null)
            return backupDlg.NeedAudio;
        return false;
    }

    /// <summary>
    /// Toggles the update flag and rewrites the whole prefs.txt in the same order as
    /// CreatePreferences, so ReadPreferences can still read it. If the write fails, the flag stays
    /// toggled in memory only.
    /// </summary>
    public void onEnableUpdates(object sender,RoutedEventArgs e) {
        _updatesEnabled = !_updatesEnabled;
        try {
            string filePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MobileSheetsCompanion\\prefs.txt";
            using(TextWriter tw = new StreamWriter(filePath)) {
                tw.WriteLine((int)_prefs._defaultSource);
                tw.WriteLine(_prefs._defaultArtist);
                tw.WriteLine(_prefs._defaultAlbum);
                tw.WriteLine(_prefs._defaultCustom);
                tw.WriteLine(_prefs._defaultGenre);
                tw.WriteLine(_prefs._defaultKey);
                tw.WriteLine(_prefs._defaultStorageLocation);
                tw.WriteLine(_prefs._defaultAddAfterConvert ? "true" : "false");
                tw.WriteLine(_updatesEnabled ? "true" : "false");
                tw.WriteLine(_prefs._defaultDifficulty);
                tw.WriteLine(VERSION);
                tw.WriteLine(_prefs._defaultCreateSubDirs ? "true" : "false");
                tw.Flush();
                tw.Close();
            }            
        }
        catch(Exception) {
            MessageBox.Show("Unable to write preferences file. Preferences have not been saved","Unable to Write to Preference File");
        }
    }

    /// <summary>
    /// Lets the user pick one backup file and opens the extractor on it; no connection check is
    /// made here.
    /// </summary>
    private void extractBackupMenuItem_Click(object sender, RoutedEventArgs e) {
        OpenFileDialog dlg = new OpenFileDialog();
        dlg.Filter = "MobileSheets Backup File (*.msb)|*.msb";
        dlg.DereferenceLinks = true;
        dlg.Multiselect = false;
        dlg.RestoreDirectory = true;
        dlg.ValidateNames = true;
        dlg.ReadOnlyChecked = true;

        if(dlg.ShowDialog() == true) {
            new BackupExtractor(dlg.FileName) { Owner = this}.Show();
        }
    }

    /// <summary>
    /// Songs the import appended are found by index. Example: with 40 songs before and 43 after,
    /// indexes 40 to 42 are passed to the setlist and collection controls. The visible list is
    /// rebuilt from the library rather than added to one by one.
    /// </summary>
    private void batchImportMenuItem_Click(object sender, RoutedEventArgs e) {
        // the import appends its songs to the library's list
        int oldCount = _ldm.Songs.Count;
        new BatchImportDialog((int)_prefs._defaultSource,
	    		      _prefs._defaultArtist,
			      _prefs._defaultAlbum,
			      _prefs._defaultGenre,
			      _prefs._defaultKey,
			      _prefs._defaultCustom,
			      _ldm,
			      _connectionHandler) { Owner = this }.ShowDialog();

        CopyList();
        songListView.ItemsSource = _displayList;
        Sort(_lastSortColumn,_lastDirection);

	if(lbSongCount != null)
	    lbSongCount.Content = _displayList.Count.ToString();

	// add the new ones to the setlist and collections
	for(int i=oldCount;i < _ldm.Songs.Count;i++) {
	    setlistControl.AddNewSong(_ldm.Songs[i]);
	    collectionControl.AddNewSong(_ldm.Songs[i]);
	}
    }

    /// <summary>
    /// A public static list, so any code that changes it changes it for every reader.
    /// </summary>
    public static List<String> GenreList = new List<string>() { "Acapella","Acoustic","Alternative","Ambient","Anime","Ballad","Big Band","Bluegrass",
                                                                 "Blues","Christmas","Classical","Contemporary","Country","Dance","Death Metal","Disco",
                                                                 "Disney","Folk","Hip Hop","Instrumental","Jazz","J-Pop","J-Rock","Mambo","Metal","Motown",
                                                                 "Musicals","Oldies","Other","Pop","Punk","Rhythm and Blues","Ragtime","Rap","Rock","Rockabilly",
                                                                 "Soul","Soundtrack","Techno","Video Game","Vocal","Waltz","Worship"
                                                               };

    /// <summary>
    /// Makes the list create MyListViewItem rows instead of plain ListViewItems.
    /// </summary>
    public class MyListView : ListView {
        protected override DependencyObject GetContainerForItemOverride() {
            return new MyListViewItem();
        }
    }

    /// <summary>
    /// Mouse enter and left-button press do nothing, so pressing alone does not change the
    /// selection. The base press handling, which selects the row, runs when the button is released.
    /// </summary>
    public class MyListViewItem : ListViewItem {
        protected override void OnMouseEnter(MouseEventArgs e) {
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
            base.OnMouseLeftButtonDown(e);
        }

    }

    /// <summary>
    /// Updates the global preview flag from the checked state; it is not written to a preferences
    /// file here.
    /// </summary>
    private void previewMenuItem_Click(object sender, RoutedEventArgs e) {
        Settings._previewImages = previewMenuItem.IsChecked;
    }

    private void songListMenuItem_Click(object sender, RoutedEventArgs e) {
        new GenerateSongListDialog(_ldm) { Owner = this }.Show();
    }

    /// <summary>
    /// Owners are assigned here because WPF accepts only an already-shown window as owner. The
    /// what's-new dialog exists only when ReadPreferences decided to rewrite prefs.txt.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e) {
	if(_connectionDialog != null)
	    _connectionDialog.Owner = this;

        if(_whatsNewDlg != null) {
            _whatsNewDlg.Owner = this;
            _whatsNewDlg.Show();
        }
    }

    /// <summary>
    /// The dialog starts from the stored address. On OK, the address is stored in memory and in
    /// connection_settings with the default send port. The connection then follows the same
    /// two-step progress as ConnectToTablet. The paid and name flags start false until the tablet
    /// reports its settings.
    /// </summary>
    private void manualConnectMenuItem_Click(object sender, RoutedEventArgs e) {
	byte[] addr = Settings._manualTabletIP.Address.GetAddressBytes();
	ManualConnectDialog dlg = new ManualConnectDialog(addr);
	dlg.Owner = this;

	// This item is enabled only in Wi-Fi mode, where _connectionDialog exists. The chooser is told
	// to ignore tablet requests and then closed; errors from closing are ignored.
	_connectionDialog.IgnoreRequests = true;
	try {
	    _connectionDialog.Close();
	}
	catch(Exception) {
	}

	if(dlg.ShowDialog() == true) {          
	    addr = dlg.IPAddress;
	    Settings._manualTabletIP = new IPEndPoint(new IPAddress(addr),LibraryStorage.Settings.DEFAULT_SEND_PORT);

	    PreferenceDocument connDoc = new PreferenceDocument("connection_settings");
	    if(connDoc.Open(true)) {
		connDoc.PutValue<string>("ManualTabletIPAddress",Settings._manualTabletIP.Address.ToString());
		connDoc.Commit();
	    }

	    _isNook = false;
	    transferProgress.Dispatcher.Invoke(new Action<double>(SetProgressRange),2);
	    transferLabel.Dispatcher.Invoke(m_setProgTextDel,"Connecting to " + Settings._manualTabletIP.Address.ToString());
	    transferProgress.Dispatcher.Invoke(m_advanceProgDel);
	    Settings._isPaid = false;
	    _connectionHandler.ManualConnect(Settings._manualTabletIP);
	    transferProgress.Dispatcher.Invoke(m_advanceProgDel);
	    disconnectMenuItem.Dispatcher.Invoke(new Action<bool>(EnableMenuItems),true);
	}
    }

    private void diagnosticMenuItem_Click(object sender, RoutedEventArgs e) {
	// Passes the menu's checked state to the handler's logging switch.
	_connectionHandler.EnableLogging(diagnosticMenuItem.IsChecked);
    }

    /// <summary>
    /// Saves the choice in the main preference document and re-sorts, so title and book order
    /// reflect it at once.
    /// </summary>
    private void ignoreArticlesMenuItem_Click(object sender, RoutedEventArgs e) {
        LibraryStorage.Settings._ignoreArticles = ignoreArticlesMenuItem.IsChecked;
        PreferenceDocument doc = new PreferenceDocument("main");
        if(doc.Open(true)) {
            doc.PutValue<bool>("IgnoreArticles",LibraryStorage.Settings._ignoreArticles);
            doc.Commit();
        }

        Sort(_lastSortColumn,_lastDirection);
    }

    /// <summary>
    /// Refused unless the connected tablet reported itself as paid; OnDisconnect resets that flag.
    /// </summary>
    private void restoreLibraryMenuItem_Click(object sender, RoutedEventArgs e) {
        if(!Settings._isPaid) {
            MessageBox.Show("The library restore feature is not available for use with the free version of MobileSheets","Paid version required",MessageBoxButton.OK,MessageBoxImage.Warning);
            return;
        }
        new RestoreDialog(_connectionHandler,this) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The old handler is disconnected, with its broadcast closed in Wi-Fi mode, before the mode
    /// changes, because CreateConnectionHandler replaces it. The new mode is saved as an integer so
    /// ReadPreferences restores it at the next start.
    /// </summary>
    private void connectUSBMenuItem_Click(object sender, RoutedEventArgs e) {
	_connectionHandler.Disconnect();
	if(Settings._syncMode == Settings.ConnectionType.Wifi)
	    _connectionHandler.Connector.CloseBroadcast();

	Settings._syncMode = connectUSBMenuItem.IsChecked ? Settings.ConnectionType.USB : Settings.ConnectionType.Wifi;

	CreateConnectionHandler();

	PreferenceDocument connDoc = new PreferenceDocument("connection_settings");
	if(connDoc.Open(true)) {
	    connDoc.PutValue<int>("SyncMode",(int)Settings._syncMode);
	    connDoc.Commit();
	}

	connectOverUsbItem.IsEnabled = (Settings._syncMode == Settings.ConnectionType.USB);
	manualConnectMenuItem.IsEnabled = (Settings._syncMode == Settings.ConnectionType.Wifi);
    }

    /// <summary>
    /// Reconnects in the current mode by tearing down and rebuilding the handler; the mode itself
    /// is not changed or saved. The item is enabled only in USB mode.
    /// </summary>
    private void connectOverUsbItem_Click(object sender, RoutedEventArgs e) {
	_connectionHandler.Disconnect();
	if(Settings._syncMode == Settings.ConnectionType.Wifi)
	   _connectionHandler.Connector.CloseBroadcast();

	CreateConnectionHandler();
    }

    private void usbDebugHelp_Click(object sender, RoutedEventArgs e) {
	new UsbHelpDialog() { Owner=this }.Show();
    }
}
}
