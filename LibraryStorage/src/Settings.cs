/*
 * Holds process-wide defaults as public static fields that any code can change. They cover the
 * sync mode (Wifi or USB), the network ports and manual tablet endpoint, and the limits and
 * display options that apply while _isPaid is false.
 */
using System.Net;

namespace LibraryStorage
{
    public static class Settings
    {
        public enum ConnectionType {Wifi, USB};
        public const int DEFAULT_SEND_PORT = 16569;
        public const int DEFAULT_RECEIVE_PORT = 16568;
        public const int DEFAULT_BROADCAST_RECEIVE_PORT = 8888;

        public static ConnectionType _syncMode = ConnectionType.Wifi;

        public static bool _isPaid = false;
        public static int _maxSongsAllowed = 8;
        public static int _maxBookmarksAllowed = 2;
        public static int _maxLinksAllowed = 2;
        public static bool _previewImages = true;
        public static bool _ignoreArticles = true;
        /// <summary>
        /// Starts from the reverse of _sendPort and _recvPort. The tablet receive port takes the
        /// default send port, and the tablet send port takes the default receive port.
        /// </summary>
        public static int _manualTabletRecvPort = DEFAULT_SEND_PORT;
        public static int _manualTabletSendPort = DEFAULT_RECEIVE_PORT;
        public static IPEndPoint _manualTabletIP = new IPEndPoint(IPAddress.Parse("192.168.0.1"), DEFAULT_SEND_PORT);
        public static int _broadcastPort = DEFAULT_BROADCAST_RECEIVE_PORT;
        public static int _sendPort = DEFAULT_SEND_PORT;
        public static int _recvPort = DEFAULT_RECEIVE_PORT;

    }
}
