using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using LibraryStorage;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Takes the main window's place for the linked connection files: each member records its
    /// call, and does the non-UI work the real window does on it.
    /// </summary>
    public class MainWindow
    {
        public const int VERSION = 10506;

        private readonly List<string> _calls = new List<string>();

        /// <summary>
        /// Set after the handler is made, as the real window sets its _connectionHandler.
        /// </summary>
        public ConnectionHandler Handler;

        /// <summary>
        /// The library loaded by OnDatabaseCopied, as the real window's _ldm.
        /// </summary>
        public LibraryDataManager Library;

        /// <summary>
        /// The open .msb file BackupDialog writes each OnBackupProgress chunk to.
        /// </summary>
        public BinaryWriter Backup;

        public List<string> Calls
        {
            get
            {
                lock (_calls)
                    return new List<string>(_calls);
            }
        }

        private void Record(string call)
        {
            lock (_calls)
            {
                _calls.Add(call);
                Monitor.PulseAll(_calls);
            }
        }

        /// <summary>
        /// Waits up to 20 s until `count` recorded calls start with `call`.
        /// </summary>
        public bool WaitFor(string call, int count = 1)
        {
            lock (_calls)
            {
                while (_calls.FindAll(c => c.StartsWith(call)).Count < count)
                {
                    if (!Monitor.Wait(_calls, 20000))
                        return false;
                }
                return true;
            }
        }

        public void OnTabletFound(int isPaid, string name, IPEndPoint ep)
        {
            Record("OnTabletFound");
        }

        // Initialize: load the copied library, then ask for the storage roots.
        public void OnDatabaseCopied()
        {
            Record("OnDatabaseCopied");
            Library = new LibraryDataManager(SocketConnector._ver);
            if (!Library.PopulateLibraryObjects(true, false))
            {
                Handler.Disconnect();
                return;
            }
            Handler.CheckForSDCard();
        }

        public void OnSettingsReported(bool isPaid, string tabletName)
        {
            Record("OnSettingsReported " + isPaid + " " + tabletName);
            Settings._isPaid = isPaid;
        }

        public void OnConnectionLost()
        {
            Record("OnConnectionLost");
        }

        public void OnDisconnect()
        {
            Record("OnDisconnect");
            Settings._isPaid = false;
            if (Library != null)
                Library.CloseDatabase();
            OnConnectionLost();
        }

        public void OnSDCardResponse()
        {
            Record("OnSDCardResponse");
        }

        public void OnMusicLibraryTransferred(List<MusicLibraryEntry> libraryList)
        {
            Record("OnMusicLibraryTransferred");
        }

        public void OnBackupTransferred()
        {
            Record("OnBackupTransferred");
        }

        public void OnBackupNewFile(string path, string title, int totalBytes)
        {
            Record("OnBackupNewFile");
        }

        public void OnBackupProgress(int kbRemaining, byte[] buf, int offset, int len)
        {
            Record("OnBackupProgress data");
            Backup.Write(buf, offset, len);
        }

        public void OnBackupProgress(double percent)
        {
            Record("OnBackupProgress " + percent);
        }

        public void OnBackupFailed()
        {
            Record("OnBackupFailed");
        }

        public bool OnBackupNeedAudio()
        {
            Record("OnBackupNeedAudio");
            return false;
        }

        public void SetProgressRange(double range)
        {
            Record("SetProgressRange");
        }

        public void AddTask(TaskProgress task)
        {
            Record("AddTask");
        }

        public void UpdateTask(TaskProgress task)
        {
            Record("UpdateTask " + task.DisplayedText);
        }
    }

    /// <summary>
    /// Takes the song window's place: it only records the callbacks it gets.
    /// </summary>
    public class ManageSongWindow
    {
        public readonly List<string> Calls = new List<string>();

        public void OnImageTransferred(Song song, int index)
        {
            Calls.Add("OnImageTransferred " + index);
        }

        public void OnTrackPaths(List<string> paths)
        {
            Calls.Add("OnTrackPaths");
        }
    }
}
