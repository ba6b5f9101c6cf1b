/*
 * Downloads the installer into a folder under the user's application data and shows its progress.
 * On success it ends local adb processes, launches the installer and shuts the application down.
 * The constructor removes any earlier download and starts the transfer, after which WebClient
 * raises ProgressChanged and DownloadCompleted. _cancelled, set by Cancel or by closing the
 * window, is what keeps DownloadCompleted from installing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.IO;
using System.Net;
using System.Reflection;
using System.Diagnostics;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Interaction logic for InstallerDownloadDialog.xaml
    /// </summary>
    public partial class InstallerDownloadDialog : Window
    {
        private bool _cancelled = false;
        private string _dataFolder;

        public InstallerDownloadDialog()
        {
            InitializeComponent();

            try
            {
                // Create folder path
                _dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\MobileSheetsCompanion";

                // create directory if it doesn't exist
                if (!Directory.Exists(_dataFolder))
                    Directory.CreateDirectory(_dataFolder);

                // Delete file if it already exists
                try
                {
                    // A failed delete is ignored, and the download still starts.
                    if (File.Exists(_dataFolder + "\\MobileSheetsCompanion.msi"))
                    {
                        File.Delete(_dataFolder + "\\MobileSheetsCompanion.msi");
                    }
                }
                catch (Exception)
                {
                }

                WebClient client = new WebClient();
                client.DownloadFileCompleted += DownloadCompleted;
                client.DownloadProgressChanged += ProgressChanged;
                // Closing the window, by Cancel or its close button, stops the download, so the
                // installer is not started afterwards.
                Closed += (s, e) => { _cancelled = true; client.CancelAsync(); };
                client.DownloadFileAsync(new Uri("https://downloads.example/mobilesheets/MobileSheetsCompanion.msi"), _dataFolder + "\\MobileSheetsCompanion.msi");
            }
            catch (Exception)
            {
                // Any failure while preparing the folder or starting the download ends the dialog
                // with this message.
                MessageBox.Show("Unable to download update.");
                this.Close();
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Title = "Cancelling downloading";
            // Set before Close so a completion event raised by the cancelled transfer does not
            // start the installer.
            _cancelled = true;
            this.Close();
        }

        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            downloadProgress.Value = e.ProgressPercentage;
            percentageLabel.Content = e.ProgressPercentage.ToString() + "%";
        }

        /// <summary>
        /// Runs whether the transfer finished, failed or was cancelled, and the client is disposed
        /// in every case.
        /// </summary>
        private void DownloadCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            if (!_cancelled)
            {
                if (e.Error != null)
                {
                    MessageBox.Show("Unable to download update.");
                    this.Close();
                    return;
                }

                // adb processes from this program's folder are ended before the installer starts.
                this.KillAdb();

                // Hands the downloaded .msi path to Process.Start, then exits with code 0.
                Process.Start(_dataFolder + "\\MobileSheetsCompanion.msi");
                Application.Current.Shutdown(0);
            }
        }

        private void KillAdb()
        {
            // Directory of the running assembly. Only adb processes whose executable path contains
            // it are ended.
            string executableLocation = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Remove the local adb.exe in case it's running (don't know if this is necessary anymore)
            try
            {
                Process[] processes = Process.GetProcesses();

                foreach (var process in processes)
                {
                    // ProcessName carries no ".exe" suffix, so this matches adb.exe by exact name.
                    // Any exception during the scan is swallowed so the update goes ahead.
                    if (process.ProcessName.Equals("adb") && process.MainModule.FileName.Contains(executableLocation))
                    {
                        process.Kill();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
