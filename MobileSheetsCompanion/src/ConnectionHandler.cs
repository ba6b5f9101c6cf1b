/*
 * Sits between the main window and a SocketConnector that talks to a tablet over the network.
 * Requests from the UI, such as connecting, sending songs or the database, backups and track
 * transfers, are forwarded to the connector. The connector calls back into the On* methods, which
 * pass results to the MainWindow owner or to the ManageSongWindow that asked. The handler keeps
 * the storage paths from the last SD card response and clears them on disconnect. It also
 * remembers one window waiting for track paths.
 */
using System;
using System.Collections.Generic;
using System.Net;
using LibraryStorage;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// Pairs a song with the window that requested it, so OnImageTransferred can notify that window
    /// about that song.
    /// </summary>
    public class ConnectionRequest
    {
        public Song song;
        public ManageSongWindow owner;

        public ConnectionRequest()
        {
        }

        public ConnectionRequest(Song s, ManageSongWindow o)
        {
            song = s;
            owner = o;
        }
    }

    public class ConnectionHandler
    {
        private SocketConnector _connector;
        private MainWindow _owner;
        /// <summary>
        /// Window waiting for the reply to SendTracks; only one is held, so a second call before
        /// OnTrackPaths replaces the first.
        /// </summary>
        private ManageSongWindow _currentWindow = null;

        /// <summary>
        /// Both paths stay empty until OnSDCardResponse sets them and return to empty in
        /// OnDisconnect.
        /// </summary>
        private String _androidSDPath = "";
        private String _removablePath = "";

        public ConnectionHandler(MainWindow owner, int broadcastPort, int sendPort, int recvPort)
        {
            // The connector receives this handler so it can call the On* methods below.
            _connector = new SocketConnector(this, broadcastPort, sendPort, recvPort);
            _owner = owner;
        }

        public void OnTabletInfo(int isPaid, String name, IPEndPoint endPoint)
        {
            _owner.OnTabletFound(isPaid, name, endPoint);
        }

        public void ConnectToTablet(IPEndPoint ep)
        {
            _connector.ConnectTo(ep);
        }

        public void ManualConnect(IPEndPoint ep)
        {
            _connector.ManualConnection(ep);
        }

        public void OnDatabaseCopied()
        {
            _owner.OnDatabaseCopied();
        }

        public bool IsConnected
        {
            get
            {
                return _connector.IsConnected;
            }
        }

        public bool Connecting
        {
            get
            {
                return _connector.Connecting;
            }
        }

        public bool IsSending
        {
            get
            {
                return _connector.IsSending;
            }
        }

        public void Disconnect()
        {
            _connector.Disconnect();
        }

        public SocketConnector Connector
        {
            get
            {
                return _connector;
            }
        }

        /// <summary>
        /// Routes a finished image back to the window and song stored in the request.
        /// </summary>
        public void OnImageTransferred(ConnectionRequest request, int index)
        {
            request.owner.OnImageTransferred(request.song, index);
        }

        public void TransferSong(Song song, ManageSongWindow owner)
        {
            _connector.RequestSong(new ConnectionRequest(song, owner));
        }

        public void FreeRequest(Song song)
        {
            _connector.FreeRequest(song);
        }

        /// <summary>
        /// Sends one song with its list of images to remove and the final flag set to true;
        /// SendSongs passes false for each song instead.
        /// </summary>
        public void SendSong(Song song, int storageLocation, List<String> imagesToDelete)
        {
            _connector.SendSong(song, storageLocation, imagesToDelete, true);
        }

        /// <summary>
        /// Passes each song to MySendSong with one shared empty delete list. After the loop it
        /// starts a single database send with its own progress window.
        /// </summary>
        public void SendSongs(List<Song> songs, int storageLocation)
        {
            List<string> imToDelete = new List<string>();
            foreach (Song s in songs)
            {
                // Arguments are packed into an object array in the order song, storage location,
                // delete list, flag.
                _connector.MySendSong(new object[] { s, storageLocation, imToDelete, false });
            }

            TaskProgress tp = new TaskProgress("Sending database", 1, _owner, true);
            _connector.SendDatabase(tp);
        }

        public void TransferDatabase(TaskProgress progress)
        {
            _connector.SendDatabase(progress);
        }

        public void DeleteImages(List<String> paths)
        {
            _connector.SendDeleteSongs(paths);
        }

        public void DeleteSongImages(int songId)
        {
            _connector.SendDeleteSongImages(songId);
        }

        public void OnBackupTransferred()
        {
            _owner.OnBackupTransferred();
        }

        public void OnBackupNewFile(String path, String title, int totalBytes)
        {
            _owner.OnBackupNewFile(path, title, totalBytes);
        }

        public void OnBackupProgress(int kbRemaining, byte[] buf, int offset, int len)
        {
            _owner.OnBackupProgress(kbRemaining, buf, offset, len);
        }

        public void OnBackupProgress(double percent)
        {
            _owner.OnBackupProgress(percent);
        }

        public bool OnBackupNeedAudio()
        {
            return _owner.OnBackupNeedAudio();
        }

        public void OnConnectionLost()
        {
            _owner.OnConnectionLost();
        }

        public void CancelBackup()
        {
            _connector.CancelBackup();
        }

        public void CheckForSDCard()
        {
            _connector.RequestSDCard();
        }

        /// <summary>
        /// Stores the reported paths before notifying the owner, so the owner can read
        /// AndroidSDPath and RemovablePath from its handler.
        /// </summary>
        public void OnSDCardResponse(String path, String remPath)
        {
            _androidSDPath = path;
            _removablePath = remPath;
            _owner.OnSDCardResponse();
        }

        public void OnDisconnect()
        {
            // Paths are cleared before the owner is told, so they read empty from then on.
            _androidSDPath = "";
            _removablePath = "";
            _owner.OnDisconnect();
        }

        public void RequestMusicLibrary()
        {
            _connector.RequestMusicLibrary();
        }

        public void OnMusicLibraryTransferred(List<MusicLibraryEntry> libraryList)
        {
            _owner.OnMusicLibraryTransferred(libraryList);
        }

        public String AndroidSDPath
        {
            get
            {
                return _androidSDPath;
            }
        }

        public String RemovablePath
        {
            get
            {
                return _removablePath;
            }
        }

        public MainWindow Owner
        {
            get
            {
                return _owner;
            }
        }

        public void OnSettingsReported(bool isPaid, String tabletName)
        {
            _owner.OnSettingsReported(isPaid, tabletName);
        }

        /// <summary>
        /// Records requester before starting the send, so the tablet's reply reaches it through
        /// OnTrackPaths; returns the connector's result unchanged.
        /// </summary>
        public bool SendTracks(List<String> audioFiles, List<bool> localList, int type, bool useSubdirectory, String directory, ManageSongWindow requester)
        {
            _currentWindow = requester;
            return _connector.SendTracks(audioFiles, localList, type, useSubdirectory, directory);
        }

        /// <summary>
        /// Delivers the paths to the waiting window, if any, then clears it so a later reply is
        /// dropped.
        /// </summary>
        public void OnTrackPaths(List<String> paths)
        {
            if (_currentWindow != null)
                _currentWindow.OnTrackPaths(paths);
            _currentWindow = null;
        }

        public void RequestBackup(bool backupAudio, bool backupRemovable)
        {
            _connector.RequestBackup(backupAudio, backupRemovable);
        }

        public void OnBackupFailed()
        {
            _owner.OnBackupFailed();
        }

        public void EnableLogging(bool enable)
        {
            // EnableLogging is set on the SocketConnector type, so it applies to every connector,
            // not only this one.
            SocketConnector.EnableLogging = enable;
        }
    }
}
