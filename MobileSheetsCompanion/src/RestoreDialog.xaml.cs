/*
 * A dialog that streams a chosen backup file to the connected tablet so the tablet can restore its
 * library. The start button reads the user's options on the UI thread, opens the file, and starts
 * a worker thread. The worker holds the connector's lock, sends a restore code and three option
 * integers, then sends the file in chunks. Progress, completion and failure are passed back to the
 * UI thread through the Dispatcher. The shared _isTransferInProgress flag decides whether closing
 * or cancelling asks the user, and whether a late completion is still acted on.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using LibraryStorage;
using Microsoft.Win32;

/*
 * Restore File Structure:
 * 
 *    Version1:
 *      4 bytes (32-bit): 1234567890
 * 
 *    Version 2:
 *      4 bytes (32-bit): 1234567891
 *      1 byte: 1 if restore is to create new subdirectories automatically, or 0 not to
 *      1 byte: 1 if restore is to delete all existing files from MobileSheets, or 0 not to
 *
 *	  Version 3: 
 *      4 bytes (32-bit): 1234567892
 *      1 byte: 1 if restore is to create new subdirectories automatically, or 0 not to
 *      1 byte: 1 if restore is to delete all existing files from MobileSheets, or 0 not to
 *      4 bytes (32-bit): 1 (SD Card), 2 (USB Drive), or 3 (Device)
 *		8 byte Magic-key (just to make sure some other config file doesn't get loaded)
 *		8 byte LibraryData.Length
 *		(LibraryData.Length)
 *		4 byte NumFiles
 *		...for each NumFiles:
 *			4 byte Filename string length
 *			  (Filename string length)
 *			8 byte length of file
 *			(file-length-bytes)
 *		
 */

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for RestoreDialog.xaml
    /// </summary>
    public partial class RestoreDialog : Window
    {
        /// <summary>
        /// Version markers from the layout described above; each version's value is one higher than
        /// the one before.
        /// </summary>
        public static int BACKUP_VERSION_1_CODE = 1234567890;
        public static int BACKUP_VERSION_2_CODE = 1234567891;
        public static int BACKUP_VERSION_3_CODE = 1234567892;
        public static long MAGIC_KEY = 1287706427353294236;

        private Window _windowOwner = null;
        ConnectionHandler _handler = null;
        bool _isTransferInProgress = false;
        FileStream _fs = null;
        BinaryReader _br = null;
        string _filePath = null;
        long _fileSize = 0;
        long _bytesSent = 0;
        bool _createSubDirs = true;
        bool _deleteAllFiles = true;
        /// <summary>
        /// Holds the restore-to combo box's SelectedIndex, which is sent to the tablet as is.
        /// </summary>
        int _restoreLocation = 1;

        public RestoreDialog() { InitializeComponent(); }
        public RestoreDialog(ConnectionHandler handler, Window owner)
        {
            InitializeComponent();
            _handler = handler;
            _windowOwner = owner;

            //If user has no SD Card, remove it from restore-to options
            if (string.IsNullOrEmpty(_handler.RemovablePath))
            {
                //Remove SD Card option
                cbRestoreTo.Items.RemoveAt(2);
            }
        }
        /// <summary>
        /// Runs on the UI thread through the Dispatcher, because it touches controls and closes the
        /// window.
        /// </summary>
        void InternalRestoreTransferred() {
            _isTransferInProgress = false;
            _br.Close();
            _fs.Close();
            _br.Dispose();
            _fs.Dispose();
            btnStart.IsEnabled = true;
            tbMessage.Text = "Backup successfully transferred";

            MessageBox.Show(tbFile.Text + " has been successfully transferred to the tablet", "Backup Transferred Successfully");

            DialogResult = true;
            Close();
        }

        public void OnRestoreTransferred() {
            // A cancel that has already cleared the flag stops a completion that arrives
            // afterwards from closing the window a second time.
            if (!_isTransferInProgress)
                return;

            pbTransfer.Dispatcher.BeginInvoke(new Action(InternalRestoreTransferred));
        }

        public void SetText(string msg) {
            tbMessage.Text = msg;
        }

        public void RestoreFailed() {
            _br.Close();
            _fs.Close();
            _br.Dispose();
            _fs.Dispose();

            // Skips the message and the close when the window is no longer shown, for example
            // after the user has already closed it.
            if (this.IsVisible && this.IsLoaded)
            {
                MessageBox.Show("The restore has failed. There may be problems with the tablet restoring the song files or a connectivity problem.");
                // WPF throws when DialogResult is set on a window that was not opened with
                // ShowDialog, so the error is swallowed here and the close is still tried.
                try
                {
                    this.DialogResult = false;
                }
                catch (System.Exception exc)
                {
                }
                try
                {
                    this.Close();
                }
                catch (System.Exception e)
                {
                }
            }
        }

        public void OnRestoreFailed () {
            this.Dispatcher.BeginInvoke(new Action(RestoreFailed));
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog f = new OpenFileDialog();
            f.DefaultExt = "msb";
            f.Filter = "MobileSheets Backup (*.msb)|*.msb";
                
            if (f.ShowDialog() == true)
            {
                tbFile.Text = f.FileName;
                btnStart.IsEnabled = tbFile.Text.Length > 0;
            }
        }

        /// <summary>
        /// The options are copied into fields here because the worker thread cannot read WPF
        /// controls. The inputs are disabled so they cannot change while the transfer is running.
        /// </summary>
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            btnStart.IsEnabled = false;

            try
            {
                _isTransferInProgress = true;
                _filePath = tbFile.Text;
                _fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read);
                _br = new BinaryReader(_fs);
                _fileSize = _fs.Length;
                tbMessage.Text = "Initializing restore...";

                _createSubDirs = cbCreateSubDir.IsChecked == true;
                _deleteAllFiles = cbDeleteAll.IsChecked == true;
                _restoreLocation = cbRestoreTo.SelectedIndex;

                cbCreateSubDir.IsEnabled = false;
                cbDeleteAll.IsEnabled = false;
                cbRestoreTo.IsEnabled = false;
                btnBrowse.IsEnabled = false;
                Thread t = new Thread(StartRestore);
                t.Start();
            }
            catch (Exception ex)
            {
                _isTransferInProgress = false;
                btnStart.IsEnabled = true;
                MessageBox.Show("Failed to complete library restore due to: " + ex);
            }
        }

        private void UpdateProgress()
        {
            // For example, 5,000,000 of 20,000,000 bytes sent gives 25%. The remaining 15,000,000
            // bytes, divided as whole numbers by 1,048,576, show as 14 megabytes.
            double progressPercent = (double)_bytesSent / (double)_fileSize;
            int progress = (int)(progressPercent * 100);
            progress = Math.Min(progress, 100);
            pbTransfer.Value = progress;
            tbPercent.Text = progress + "%";
            tbBytes.Text = Math.Max((_fileSize - _bytesSent) / (1024L * 1024L),0) + "";
        }

        //Sends the desktop file
        private void StartRestore()
        {
            // Runs on the worker thread. The connector stays locked and marked as sending until
            // the stream ends or fails, and both paths unlock it.
            SocketConnector connector = _handler.Connector;
            connector.Lock();
            connector.Log("Starting restore of backup file: " + _filePath);
            connector.IsSending = true;

            Action updateProgress = UpdateProgress;

            try
            {
                //Send RESTORE code
                byte[] bytes = BitConverter.GetBytes(31);
                Array.Reverse(bytes);
                connector.SendSocket.Send(bytes, bytes.Length, SocketFlags.None);

                //Send create sub dirs boolean
                byte[] createSubBytes = BitConverter.GetBytes((_createSubDirs ? 1 : 0));
                Array.Reverse(createSubBytes);
                connector.SendSocket.Send(createSubBytes, createSubBytes.Length, SocketFlags.None);

                //Send Delete All boolean
                byte[] deleteAllBytes = BitConverter.GetBytes((_deleteAllFiles ? 1 : 0));
                Array.Reverse(deleteAllBytes);
                connector.SendSocket.Send(deleteAllBytes, deleteAllBytes.Length, SocketFlags.None);

                //Send restore-to location
                byte[] restoreLocationBytes = BitConverter.GetBytes(_restoreLocation);
                Array.Reverse(restoreLocationBytes);
                connector.SendSocket.Send(restoreLocationBytes, restoreLocationBytes.Length, SocketFlags.None);

                int numBytesRead = 0;
                long totalBytesRead = 0;
                byte[] buffer = new byte[10000000];   //10 MB chunks

                // Each pass fills the buffer until it is full or Read returns 0, then sends only
                // the bytes read. A 25,000,000-byte file goes out as chunks of 10,000,000,
                // 10,000,000 and 5,000,000 bytes.
                while (totalBytesRead < _fileSize)
                {
                    numBytesRead = 0;

                    while (numBytesRead < buffer.Length)
                    {
                        int curNumBytes = _br.Read(buffer, numBytesRead, buffer.Length - numBytesRead);

                        if (curNumBytes <= 0)
                            break;

                        numBytesRead += curNumBytes;
                        totalBytesRead += curNumBytes;
                    }

                    connector.SendSocket.Send(buffer, numBytesRead, SocketFlags.None);
                    _bytesSent += numBytesRead;
                    // Invoke blocks until the UI has updated, so progress updates never pile up
                    // behind the sends.
                    this.Dispatcher.Invoke(updateProgress);
                }

                this.Dispatcher.Invoke(new Action<string>(SetText), "Transfer of library backup complete");

                // Queues the completion on the UI thread before the lock is released.
                OnRestoreTransferred();
                connector.IsSending = false;
                connector.Unlock();
            }
            catch (Exception ex)
            {
                // Clears the flag before the failure is handled, so closing the window afterwards
                // does not show the cancel warning.
                _isTransferInProgress = false;
                connector.IsSending = false;
                connector.Unlock();
                OnRestoreFailed();
                return;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_isTransferInProgress)
            {
                if (MessageBox.Show("WARNING: Cancelling the restore now will result in errors while loading songs whose files were not extracted. The companion app must also disconnect from the tablet.\r\n\r\nAre you sure you want to cancel the library restore?", "Confirm Cancellation",
                    MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
                {
                    _br.Close();
                    _fs.Close();
                    _br.Dispose();
                    _fs.Dispose();

                    // Disconnecting the handler is what stops the tablet side; it also ends the
                    // worker's sends, which go to the catch block.
                    _handler.Disconnect();

                    // Cleared before Close so that Window_Closing does not ask the same question
                    // again.
                    _isTransferInProgress = false;

                    btnStart.IsEnabled = true;
                    tbMessage.Text = "Restore cancelled.";

                    DialogResult = false;
                    Close();
                }
            }
            else
            {
                DialogResult = false;
                Close();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Centres the dialog over its owner. This needs ActualWidth and ActualHeight, which
            // are known only after loading.
            this.Left = _windowOwner.Left + (_windowOwner.Width - this.ActualWidth) / 2;
            this.Top = _windowOwner.Top + (_windowOwner.Height - this.ActualHeight) / 2;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            //Show a warning that pressing close will disconnect the companion
            //app from the tablet.
            if (_isTransferInProgress)
            {
                if (MessageBox.Show("WARNING: Cancelling the restore now will result in errors while loading songs whose files were not extracted. The companion app must also disconnect from the tablet.\r\n\r\nAre you sure you want to cancel the library restore?", "Confirm Cancellation",
                    MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
                {
                    //Clean up
                    _br.Close();
                    _fs.Close();
                    _br.Dispose();
                    _fs.Dispose();

                    _handler.Disconnect();

                    _isTransferInProgress = false;

                    btnStart.IsEnabled = true;
                    tbMessage.Text = "Restore cancelled.";
                }
                else
                {
                    // Keeps the window open and the transfer running when the user declines to
                    // cancel.
                    e.Cancel = true;
                }
            }
        }
    }
}
