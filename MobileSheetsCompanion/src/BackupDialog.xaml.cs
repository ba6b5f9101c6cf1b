/*
 * Saves a backup streamed from a tablet into a single file the user picks. Start opens the file
 * and asks the connection handler for the backup. The handler then reports each new file, progress
 * and completion or failure through the On* methods, which an existing comment places on the
 * connection thread. Chunks are written to the file on that thread under _writeLock, and label and
 * bar updates are posted to the UI thread. Success, failure, the Cancel button and closing the
 * window each close the writer. The last three also delete the partial file, and cancelling tells
 * the handler to stop.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using System.IO;
using Microsoft.Win32;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for BackupDialog.xaml
    /// </summary>
    public partial class BackupDialog : Window
    {
        /// <summary>
        /// A backup file starts with one of these three codes. BackupExtractor accepts a file only
        /// when its first four bytes equal one of them, and it treats the second and third codes as
        /// carrying song ids.
        /// </summary>
        public static int BACKUP_VERSION_1_CODE = 1234567890;
        public static int BACKUP_VERSION_2_CODE = 1234567891;
        public static int BACKUP_VERSION_3_CODE = 1234567892;

        /// <summary>
        /// BackupExtractor expects this value before song records in a version 3 file. When it is
        /// not where expected, the reader scans forward byte by byte to find it.
        /// </summary>
        public static long MAGIC_KEY = 1287706427353294236L;

        Window _windowOwner;
        ConnectionHandler _handler = null;
        /// <summary>
        /// These are stored once so updates can be posted with Dispatcher.BeginInvoke. The
        /// delegate's type picks the int or the double overload of InternalBackupProgress.
        /// </summary>
        private Action<int> _progressDel;
        private Action<double> _progressDel2;
        /// <summary>
        /// This is the gate for every handler callback: while it is false, new-file, chunk, percent
        /// and completion calls are dropped. Start sets it, and success, failure and cancel clear
        /// it.
        /// </summary>
        private bool _isTransferInProgress = false;
        // Held while a chunk is written on the connection thread and while the UI thread closes
        // the writer, so a cancel never disposes it during a write.
        private readonly object _writeLock = new object();
        FileStream _fs;
        BinaryWriter _bw;
        string _filePath;
        /// <summary>
        /// This decides, for each file, whether the remaining count is posted to the label with
        /// every chunk. Files with a total below 5000 show a fixed label instead.
        /// </summary>
        bool _showKb;
        bool _needAudio = true;

        public BackupDialog()
        {
            InitializeComponent();
        }

        public BackupDialog(ConnectionHandler handler, Window owner)
        {
            InitializeComponent();
            _handler = handler;
            _windowOwner = owner;
            _progressDel = InternalBackupProgress;
            _progressDel2 = InternalBackupProgress;
        }

        public bool NeedAudio
        { 
            get
            {
                return _needAudio;
            }
        }

        /// <summary>
        /// Runs on the UI thread through _progressDel and shows the count sent with the latest
        /// chunk.
        /// </summary>
        private void InternalBackupProgress(int kbRemaining)
        {
            tbBytes.Text = kbRemaining.ToString();
        }

        /// <summary>
        /// percent is a fraction. For example, 0.456 sets the bar's value to 45.6 and the label to
        /// "45%", because the cast truncates.
        /// </summary>
        private void InternalBackupProgress(double percent)
        {
            pbTransfer.Value = percent * 100;
            int val = (int)(percent * 100);
            tbPercent.Text = val.ToString() + "%";
        }

        private void InternalBackupTransferred()
        {
            // The gate is cleared first so the Close below passes Window_Closing without the
            // cancel prompt, and so any late callbacks are ignored.
            _isTransferInProgress = false;
            // Closing the writer flushes the last chunk into the file before the success message
            // is shown.
            _bw.Close();
            _fs.Close();
            _bw.Dispose();
            _fs.Dispose();
            btnStart.IsEnabled = true;
            tbMessage.Text = "Backup successful";
            MessageBox.Show("The library has been successfully backed up to " + tbFile.Text, "Backup Successful");
            DialogResult = true;
            Close();
        }

        public void OnBackupTransferred()
        {
            // Completion after a cancel or failure is ignored. Otherwise the cleanup and message
            // run on the UI thread.
            if (!_isTransferInProgress)
            {
                return;
            }
            pbTransfer.Dispatcher.BeginInvoke(new Action(() => { 
                InternalBackupTransferred();   
            }));
        }

        public void InternalOnBackupNewFile(String path, String title, int totalBytes)
        {
            // When path and title are both null, the entry is the database rather than a song
            // file.
            if (path == null && title == null)
            {
                tbSong.Text = "Transferring database file...";
                tbCurrentFile.Text = "mobilesheets.db";
            }
            else
            {
                tbSong.Text = title;
                tbCurrentFile.Text = path;
            }
            // For example, 4999 shows "< 5MB" and 5000 shows "5000". _showKb uses the same
            // threshold.
            tbBytes.Text = totalBytes >= 5000 ? totalBytes.ToString() : "< 5MB";
        }

        public void OnBackupNewFile(String path, String title, int totalBytes)
        {
            if (!_isTransferInProgress)
            {
                return;
            }
            // Set on the connection thread, before the file's first chunks arrive there.
            _showKb = totalBytes >= 5000;
            pbTransfer.Dispatcher.BeginInvoke(new Action(delegate() {
                InternalOnBackupNewFile(path, title, totalBytes);
            }));
        }

        public void OnBackupProgress(int kbRemaining, byte[] buf, int offset, int len)
        {
            // The gate is checked inside the lock. Once a cancel or failure has closed the writer
            // under this same lock, a late chunk is dropped instead of being written to a closed
            // stream.
            lock (_writeLock)
            {
                if (!_isTransferInProgress)
                {
                    return;
                }
                // Only the label update goes to the UI thread. The bytes are written here on the
                // calling thread, in the order the chunks arrive.
                if (_showKb)
                {
                    pbTransfer.Dispatcher.BeginInvoke(_progressDel, kbRemaining);
                }
                _bw.Write(buf, offset, len);
            }
        }

        /// <summary>
        /// Posts the overall progress fraction, and is ignored when no transfer is running.
        /// </summary>
        public void OnBackupProgress(double percent)
        {
            if (!_isTransferInProgress)
            {
                return;
            }
            pbTransfer.Dispatcher.BeginInvoke(_progressDel2, percent);
        }

        public void SetText(string msg)
        {
            tbMessage.Text = msg;
        }

        /// <summary>
        /// Ends the transfer and removes the partial backup file. The dialog result and Close are
        /// each guarded because the window may already be closing.
        /// </summary>
        public void BackupFailed()
        {
            lock (_writeLock)
            {
                _isTransferInProgress = false;
                _bw.Close();
                _fs.Close();
                _bw.Dispose();
                _fs.Dispose();
            }
            // The partial file is removed. A failed delete is ignored and leaves the file in
            // place.
            if (File.Exists(_filePath))
            {
                try
                {
                    File.Delete(_filePath);
                }
                catch (Exception) { }
            }
            // When the window is not showing, only the cleanup above runs, with no message and no
            // close.
            if (this.IsVisible && this.IsLoaded)
            {
                MessageBox.Show("The backup has failed. There may be problems with the tablet backing up the files or " +
                    "a connectivity problem.");
                try
                {
                    DialogResult = false;
                }
                catch (Exception) { }
                try
                {
                    Close();
                }
                catch (Exception) { }
            }
        }

        public void OnBackupFailed()
        {
            // Moves the failure handling onto the dialog's UI thread, where the window is touched.
            this.Dispatcher.BeginInvoke(new Action(BackupFailed));
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.DefaultExt = "msb";
            sfd.Filter = "MobileSheets Backup (*.msb)|*.msb";
            bool? result = sfd.ShowDialog();
            // Only a confirmed choice replaces the path, and Start is enabled once that path is
            // non-empty.
            if (result == true && result.HasValue)
            {
                tbFile.Text = sfd.FileName;
                btnStart.IsEnabled = tbFile.Text.Length > 0;
            }
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            btnStart.IsEnabled = false;
            //Setup connection, get file before actually sending the data
            try
            {
                // The gate is set before the request so that callbacks arriving as soon as sending
                // starts are not dropped.
                _isTransferInProgress = true;
                _filePath = tbFile.Text;
                _needAudio = cbBackupAudio.IsChecked == true;
                
                // FileMode.Create creates the file, or truncates it if it already exists at the
                // chosen path.
                _fs = new FileStream(_filePath, FileMode.Create);
                _bw = new BinaryWriter(_fs);
                tbMessage.Text = "Transferring data from tablet...";
                _handler.RequestBackup(_needAudio, cbBackupRemovable.IsChecked == true);
            }
            catch(Exception ex)
            {
                // Undoes the start: the gate is cleared, the stream is closed if one exists, and
                // Start is enabled again for another try.
                _isTransferInProgress = false;
                if (_fs != null)
                {
                    _fs.Close();
                }
                btnStart.IsEnabled = true;
                MessageBox.Show("Failed to initialize backup due to: " + ex.ToString());
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            //Stop the backup if in progress
            if(_isTransferInProgress)
            {
                // The backup may have finished, and the dialog closed, while the question was open;
                // its file is then kept.
                if(MessageBox.Show("Are you sure you want to cancel the backup?", "Confirm Cancellation",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK && _isTransferInProgress)
                {
                    // The cancel request and the cleared gate happen while the lock is held, so
                    // the next chunk that takes the lock sees the gate false and is dropped.
                    lock (_writeLock)
                    {
                        _bw.Close();
                        _fs.Close();
                        _bw.Dispose();
                        _fs.Dispose();
                        _handler.CancelBackup();
                        _isTransferInProgress = false;
                    }
                    btnStart.IsEnabled = true;
                    tbMessage.Text = "Backup cancelled.";
                    try
                    {
                        File.Delete(_filePath);
                    }
                    catch (Exception) { }
                    // The gate is already false here, so this Close passes Window_Closing without
                    // asking again.
                    DialogResult = false;
                    Close();
                }
            }
            else
            {
                // With no transfer running, the dialog simply closes with a false result.
                DialogResult = false;
                Close();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Centers the dialog on its owner using the laid-out size. For example, an owner at
            // Left 100 with Width 800 and a 400-wide dialog gives Left 300.
            this.Left = _windowOwner.Left + (_windowOwner.Width - this.ActualWidth) / 2;
            this.Top = _windowOwner.Top + (_windowOwner.Height - this.ActualHeight) / 2;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Reached from the title bar button, or from any Close while the gate is still set.
            // Confirming cleans up the same way as the Cancel button and lets the window close.
            if (_isTransferInProgress)
            {
                if (MessageBox.Show("Are you sure you want to cancel the backup?", "Confirm Cancellation",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    lock (_writeLock)
                    {
                        _bw.Close();
                        _fs.Close();
                        _bw.Dispose();
                        _fs.Dispose();
                        _handler.CancelBackup();
                        _isTransferInProgress = false;
                    }
                    btnStart.IsEnabled = true;
                    tbMessage.Text = "Backup cancelled.";
                    try
                    {
                        File.Delete(_filePath);
                    }
                    catch (Exception) { }
                }
                else
                {
                    // Declining keeps the window open and the transfer running.
                    e.Cancel = true;
                }
            }
        }
    }
}
