/*
 * Holds process-wide mutable settings that any code can read or change: the sync connection mode,
 * paid status, limits on songs, bookmarks and links, and display options. The network ports
 * default to the values in LibraryStorage.Settings.
 */
using System.Net;

namespace MobileSheetsCompanion
{
    public static class Settings
    {
        public static ConnectionType _syncMode = ConnectionType.Wifi;
        public static bool _isPaid = false;
        public static int _maxSongsAllowed = 8;
        public static int _maxBookmarksAllowed = 2;
        public static int _maxLinksAllowed = 2;
        public static bool _previewImages = true;
        public static bool _ignoreArticles = true;
        /// <summary>
        /// Starts as a fixed IPv4 address on the default send port, which is the same port
        /// _sendPort starts with.
        /// </summary>
        public static IPEndPoint _manualTabletIP = new IPEndPoint( IPAddress.Parse( "192.168.0.1" ), LibraryStorage.Settings.DEFAULT_SEND_PORT );
        public static int _broadcastPort = LibraryStorage.Settings.DEFAULT_BROADCAST_RECEIVE_PORT;
        public static int _sendPort = LibraryStorage.Settings.DEFAULT_SEND_PORT;
        public static int _recvPort = LibraryStorage.Settings.DEFAULT_RECEIVE_PORT;

        public enum ConnectionType
        {
            Wifi,
            USB
        };
    }
}
