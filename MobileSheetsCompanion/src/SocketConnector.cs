/*
 * Connects the companion to one tablet at a time and runs the exchange over that connection. The
 * constructor starts the sender thread, then either opens a USB session at once or starts a UDP
 * listener that reports announcing tablets to the handler until ConnectTo or ManualConnection
 * starts a session. Each session runs on its own thread: it sends a hello, reads the tablet's info
 * and then the database, and only then counts as established. Public requests capture the
 * established session and queue jobs that SendLoop runs one at a time. Replies arrive on the
 * session thread, and EndSession tears everything down once, whichever thread gets there first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LibraryStorage;

namespace MobileSheetsCompanion
{
    /// <summary>
    /// The companion's end of the tablet link. Tablets are found by their UDP announcements (Wi-Fi)
    /// or reached through an adb port forward (USB). One TCP session carries big-endian messages,
    /// each an int id and its fields. Requests only queue work for one sender thread, which keeps
    /// them in order; replies are read and passed to the handler by the session's own thread.
    /// </summary>
    public class SocketConnector
    {
        /// <summary>
        /// Tablet app version times ten (3.0 is 30), reported by the tablet before the database.
        /// </summary>
        public static int _ver = 0;

        /// <summary>
        /// A UDP announcement must begin with these two ints or it is ignored; PROTOCOL is also
        /// sent in the hello.
        /// </summary>
        private const int MAGIC = 0x4D534354;
        private const int PROTOCOL = 1;

        /// <summary>
        /// One connection attempt. It is shared by the session thread, the sender thread and
        /// callers, and it is never reused after it ends.
        /// </summary>
        private class Session
        {
            public Socket Socket;
            /// <summary>
            /// 0 while the session runs and 1 once EndSession has claimed it. It is an int so that
            /// Interlocked.Exchange can set it, and queued jobs check it to skip a dead session.
            /// </summary>
            public int Ended;
            /// <summary>
            /// Set only after the database has been received. It is volatile because callers and
            /// the sender thread read it.
            /// </summary>
            public volatile bool Established;
            public bool IsPaid;
            public string Name;
        }

        private ConnectionHandler _handler;
        private int _sendPort;
        private UdpClient _udp;
        /// <summary>
        /// Null when there is no session; otherwise the session is connecting or established.
        /// StartSession refuses new attempts while it is set.
        /// </summary>
        private volatile Session _cur;
        /// <summary>
        /// Guards the check-and-set of _cur in StartSession and its clearing in EndSession.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Lets only one message be written at a time, including RestoreDialog's writes between
        /// Lock and Unlock. The semaphore is not reentrant, so Send must not run on a thread that
        /// already holds Lock.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        /// <summary>
        /// Maps request ids to pending song requests so reply 104 can find its song. The dictionary
        /// is locked on itself and emptied when a session ends.
        /// </summary>
        private readonly Dictionary<int, ConnectionRequest> _requests = new Dictionary<int, ConnectionRequest>();
        /// <summary>
        /// Incremented with Interlocked before use, so the first id handed out is 1.
        /// </summary>
        private int _nextRequest = 0;
        private volatile bool _sending = false;
        /// <summary>
        /// Gates every backup callback. Backup messages that arrive after a cancel are still read
        /// in full, so the stream stays aligned, but they are not passed on.
        /// </summary>
        private volatile bool _backupRunning = false;
        private static readonly object _logLock = new object();

        /// <summary>
        /// The sender thread is started before either mode, so jobs queued by any session have a
        /// consumer.
        /// </summary>
        public SocketConnector(ConnectionHandler handler, int broadcastPort, int sendPort, int recvPort)
        {
            _handler = handler;
            _sendPort = sendPort;
            Log("Connector created, ports " + broadcastPort + "/" + sendPort + "/" + recvPort + " (receive port unused)");
            StartThread(SendLoop);

            // USB goes straight to the loopback port that the adb forward maps to the tablet, and
            // no UDP listener is started.
            if (Settings._syncMode == Settings.ConnectionType.USB)
            {
                StartSession(new IPEndPoint(IPAddress.Loopback, sendPort), true);
                return;
            }

            try
            {
                _udp = new UdpClient();
                _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _udp.Client.Bind(new IPEndPoint(IPAddress.Any, broadcastPort));
                StartThread(Listen);
            }
            catch (Exception ex)
            {
                // When the bind fails, no tablets are discovered, and only ConnectTo or
                // ManualConnection can start a session.
                Log("Cannot listen on port " + broadcastPort + ": " + ex.Message);
            }
        }

        public bool IsConnected
        {
            get
            {
                Session s = _cur;
                // Both IsConnected and Connecting are false when there is no session, and exactly
                // one of them is true while a session exists.
                return s != null && s.Established;
            }
        }

        public bool Connecting
        {
            get
            {
                Session s = _cur;
                return s != null && !s.Established;
            }
        }

        public bool IsSending
        {
            get { return _sending; }
            set { _sending = value; }
        }

        // Static, so the setting survives the new connector made on each Wi-Fi/USB switch.
        public static bool EnableLogging { get; set; }

        /// <summary>
        /// The session's socket, for RestoreDialog, which writes on it between Lock and Unlock.
        /// </summary>
        public Socket SendSocket
        {
            get
            {
                // Stays null until the database has arrived.
                Session s = Live();
                return s == null ? null : s.Socket;
            }
        }

        /// <summary>
        /// Blocks until any message being written has finished. Until Unlock is called, no queued
        /// or direct Send can start.
        /// </summary>
        public void Lock()
        {
            _sendLock.Wait();
        }

        public void Unlock()
        {
            _sendLock.Release();
        }

        public void ConnectTo(IPEndPoint ep)
        {
            StartSession(ep, false);
        }

        public void ManualConnection(IPEndPoint ep)
        {
            StartSession(ep, false);
        }

        /// <summary>
        /// Ends the session without waiting for anything: the socket is closed, which also breaks
        /// a send in progress, and the end of the session is reported at once.
        /// </summary>
        public void Disconnect()
        {
            // Reads _cur once. If the session thread has already ended it, EndSession returns
            // without doing anything.
            Session s = _cur;
            if (s != null)
                EndSession(s);
        }

        public void CloseBroadcast()
        {
            try
            {
                if (_udp != null)
                    _udp.Close();
            }
            catch (Exception)
            {
            }
        }

        public void RequestSong(ConnectionRequest req)
        {
            // Only images that live on the tablet are asked for, by tablet path. For example,
            // Images [a, b, c] with FromAndroid [true, false, true] gives the paths [a, c].
            List<string> paths = new List<string>();
            for (int i = 0; i < req.song.Images.Count; i++)
            {
                if (req.song.FromAndroid[i])
                    paths.Add(req.song.Images[i]);
            }
            // Nothing is registered when there is nothing to fetch or no established session.
            if (paths.Count == 0 || Live() == null)
                return;

            // The request is registered before message 4 (id, path list) is queued, so every 104
            // reply finds its entry.
            int id = Interlocked.Increment(ref _nextRequest);
            lock (_requests)
                _requests[id] = req;
            Enqueue(null, s => Send(s, o => { PutInt(o, 4); PutInt(o, id); PutStrings(o, paths); }));
        }

        /// <summary>
        /// Files that arrive later for the song are thrown away. The song is matched by id too,
        /// because the window may hand in another copy of the song it asked for.
        /// </summary>
        public void FreeRequest(Song song)
        {
            lock (_requests)
            {
                List<int> ids = new List<int>();
                foreach (KeyValuePair<int, ConnectionRequest> r in _requests)
                {
                    // A request is dropped if it holds the same object, or a different object with
                    // the same song id.
                    if (r.Value.song == song || r.Value.song.Id == song.Id)
                        ids.Add(r.Key);
                }
                foreach (int id in ids)
                    _requests.Remove(id);
            }
        }

        /// <summary>
        /// Uploads the song's files that are not on the tablet yet and, when final, the database
        /// after them. The file list is taken now, since the window goes on using the song.
        /// </summary>
        public void SendSong(Song song, int storageLocation, List<string> localFilesToDelete, bool final)
        {
            if (Live() == null)
                return;
            List<string[]> files = FilesToSend(song);
            // The delete list is copied so the caller can reuse its list while the job waits in
            // the queue.
            List<string> toDelete = new List<string>(localFilesToDelete ?? new List<string>());
            // A progress task is created only for the final send. It has one step, which Finish
            // completes.
            TaskProgress p = final ? new TaskProgress("Sending " + song.Title, 1, _handler.Owner, true) : null;
            Enqueue(p, s =>
            {
                SendFiles(s, files, toDelete);
                if (final)
                    SendDatabaseFile(s);
                Finish(p, "Transfer Complete");
            });
        }

        /// <summary>
        /// The same work as SendSong, done on the calling thread. args is
        /// { Song, int storageLocation, List&lt;string&gt; localFilesToDelete, bool final }.
        /// </summary>
        public void MySendSong(object args)
        {
            // Runs on the caller's thread, so exceptions reach the caller. Send still takes the
            // lock, so this work interleaves with queued messages only at message boundaries.
            // Unlike SendSong, a[2] must not be null here.
            object[] a = (object[])args;
            Session s = Live();
            if (s == null)
                return;
            SendFiles(s, FilesToSend((Song)a[0]), (List<string>)a[2]);
            if ((bool)a[3])
                SendDatabaseFile(s);
        }

        public void SendDatabase(TaskProgress p)
        {
            // Without a session the progress is finished at once, so anything waiting on it is not
            // left hanging.
            if (!Enqueue(p, s => { SendDatabaseFile(s); Finish(p, "Transfer Complete"); }))
                Finish(p, "Not connected");
        }

        public void SendDeleteSongs(List<string> tabletPaths)
        {
            List<string> paths = new List<string>(tabletPaths);
            Enqueue(null, s => Send(s, o => { PutInt(o, 7); PutStrings(o, paths); }));
        }

        public void SendDeleteSongImages(int songId)
        {
            Enqueue(null, s => Send(s, o => { PutInt(o, 8); PutInt(o, songId); }));
        }

        public void RequestSDCard()
        {
            // Message 2 is answered by 102, which carries two storage paths.
            Enqueue(null, s => Send(s, o => PutInt(o, 2)));
        }

        public void RequestMusicLibrary()
        {
            // Without a session the handler gets an empty list at once instead of a reply.
            if (!Enqueue(null, s => Send(s, o => PutInt(o, 3))))
                Call(() => _handler.OnMusicLibraryTransferred(new List<MusicLibraryEntry>()));
        }

        /// <summary>
        /// Uploads the local tracks under their own file names. False when there is no session or
        /// a file is missing; the tablet paths come back through OnTrackPaths.
        /// </summary>
        public bool SendTracks(List<string> audioFiles, List<bool> isLocal, int storage, bool useSubdir, string dir)
        {
            // Every local file is checked before anything is queued, so a missing file sends
            // nothing. Files with isLocal false are skipped and not checked.
            List<string> files = new List<string>();
            for (int i = 0; i < audioFiles.Count; i++)
            {
                if (isLocal[i])
                {
                    if (!File.Exists(audioFiles[i]))
                        return false;
                    files.Add(audioFiles[i]);
                }
            }
            return Enqueue(null, s =>
            {
                _sending = true;
                try
                {
                    // The whole batch is a single message 9: storage, subdirectory flag, dir,
                    // count, then a bare file name and its contents for each file.
                    Send(s, o =>
                    {
                        PutInt(o, 9);
                        PutInt(o, storage);
                        PutInt(o, useSubdir ? 1 : 0);
                        PutString(o, dir);
                        PutInt(o, files.Count);
                        foreach (string f in files)
                        {
                            PutString(o, Path.GetFileName(f));
                            using (FileStream fs = OpenShared(f))
                                PutBlob(o, fs);
                        }
                    });
                }
                finally
                {
                    _sending = false;
                }
            });
        }

        public void RequestBackup(bool audio, bool removable)
        {
            if (Live() == null)
                return;
            // The flag is set before message 10 is queued, so that replies 110 to 113 are passed
            // on.
            _backupRunning = true;
            Enqueue(null, s => Send(s, o => { PutInt(o, 10); PutInt(o, audio ? 1 : 0); PutInt(o, removable ? 1 : 0); }));
        }

        public void CancelBackup()
        {
            if (!_backupRunning)
                return;
            // Clearing the flag first stops further backup data from reaching the handler while
            // message 11 waits in the queue.
            _backupRunning = false;
            Enqueue(null, s => Send(s, o => PutInt(o, 11)));
        }

        public void Log(string msg)
        {
            if (!EnableLogging)
                return;
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MobileSheetsCompanion");
                // The lock is static, so connectors made after a mode switch append to the log one
                // at a time. Any I/O error is ignored.
                lock (_logLock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "connection_log.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        #region session

        private Session Live()
        {
            Session s = _cur;
            return s != null && s.Established ? s : null;
        }

        /// <summary>
        /// The Session is built outside the lock, but it is published only if no session exists.
        /// Later attempts are logged and ignored until EndSession clears _cur.
        /// </summary>
        private void StartSession(IPEndPoint ep, bool usb)
        {
            Session s = new Session();
            lock (_sync)
            {
                if (_cur != null)
                {
                    Log("Already connected or connecting; " + ep + " ignored");
                    return;
                }
                s.Socket = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                _cur = s;
            }
            // Connecting runs on its own thread so the caller is never blocked.
            StartThread(() => RunSession(s, ep, usb));
        }

        /// <summary>
        /// Connects, says hello and reads the tablet's messages until the link ends.
        /// </summary>
        private void RunSession(Session s, IPEndPoint ep, bool usb)
        {
            // Handler callbacks need the owner window, so the session polls every 20 ms until it
            // exists.
            WaitForOwner();
            try
            {
                if (usb)
                    ForwardAdbPort();
                Log("Connecting to " + ep);
                s.Socket.Connect(ep);
                s.Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                // A forwarded USB port accepts even with no tablet behind it, so the handshake has
                // a time limit.
                s.Socket.ReceiveTimeout = 15000;
                // Hello is message 1, carrying the protocol number and the companion's version.
                Send(s, o => { PutInt(o, 1); PutInt(o, PROTOCOL); PutInt(o, MainWindow.VERSION); });
                // Passing false leaves the socket open when the stream is dropped, and the buffer
                // batches the many small reads.
                Stream i = new BufferedStream(new NetworkStream(s.Socket, false), 65536);
                // The loop ends only through an exception: end of stream, the handshake timeout, a
                // socket closed by Disconnect or Send, or an unknown id.
                while (true)
                    Receive(s, i, ReadInt(i));
            }
            catch (Exception ex)
            {
                Log("Session ended: " + ex.Message);
            }
            EndSession(s);
        }

        /// <summary>
        /// Each case must read exactly its message's fields, or the next id would be read from the
        /// middle of data. An unknown id ends the session, because its length cannot be known.
        /// </summary>
        private void Receive(Session s, Stream i, int id)
        {
            Log("Received " + id);
            switch (id)
            {
                // Message 101 carries the version, the paid flag and the name. They are kept until
                // the database has been handled.
                case 101:
                    _ver = ReadInt(i);
                    s.IsPaid = ReadInt(i) != 0;
                    s.Name = ReadString(i);
                    break;
                case 106:
                    if (s.Established)
                        CopyExact(i, Stream.Null, ReadLong(i));
                    else
                        OnDatabase(s, i);
                    break;
                case 102:
                    string sd = ReadString(i);
                    string rem = ReadString(i);
                    Call(() => _handler.OnSDCardResponse(sd ?? "", rem ?? ""));
                    break;
                case 103:
                    List<MusicLibraryEntry> list = new List<MusicLibraryEntry>();
                    for (int n = ReadInt(i); n > 0; n--)
                        list.Add(new MusicLibraryEntry(ReadString(i) ?? "", ReadString(i) ?? "", ReadString(i) ?? "", ReadString(i)));
                    Call(() => _handler.OnMusicLibraryTransferred(list));
                    break;
                case 104:
                    OnSongFile(i);
                    break;
                case 109:
                    List<string> paths = ReadStrings(i);
                    Call(() => _handler.OnTrackPaths(paths));
                    break;
                case 110:
                    string path = ReadString(i);
                    string title = ReadString(i);
                    int kb = ReadInt(i);
                    // Message 110 is always read in full, even when it is not passed on.
                    if (_backupRunning)
                        Call(() => _handler.OnBackupNewFile(path, title, kb));
                    break;
                case 111:
                    OnBackupData(i);
                    break;
                case 112:
                case 113:
                    // Only the first of 112 (done) or 113 (failed) is reported, because reporting
                    // clears the flag.
                    if (_backupRunning)
                    {
                        _backupRunning = false;
                        if (id == 112)
                            Call(_handler.OnBackupTransferred);
                        else
                            Call(_handler.OnBackupFailed);
                    }
                    break;
                default:
                    throw new IOException("Unknown message id " + id);
            }
        }

        /// <summary>
        /// The library database ends the handshake. It is written in full before the window opens
        /// it; the settings follow once the window has loaded it, and a copy is kept as _backup.
        /// </summary>
        private void OnDatabase(Session s, Stream i)
        {
            string path = DBManager.GetDatabasePath();
            // Leftover SQLite journal, WAL and shared-memory files, and a partial .tmp, are
            // removed so none of them is applied to the new database.
            foreach (string ext in new string[] { "-journal", "-wal", "-shm", ".tmp" })
                File.Delete(path + ext);
            // The database is written to .tmp and then moved into place, so its path never holds a
            // partial file.
            if (!ReadBlobToFile(i, path + ".tmp"))
                throw new IOException("The tablet sent no database");
            File.Delete(path);
            File.Move(path + ".tmp", path);

            // An established session may sit idle, so reads no longer time out.
            s.Socket.ReceiveTimeout = 0;
            // Established is set before the callbacks run, so IsConnected is true inside them and
            // they can queue sends.
            s.Established = true;
            // Disconnect may end the session during a callback, and in that case the remaining
            // steps are skipped.
            if (s.Ended != 0)
                return;
            Log("Connected, tablet version " + _ver);
            Call(_handler.OnDatabaseCopied);
            if (s.Ended != 0)
                return;
            Call(() => _handler.OnSettingsReported(s.IsPaid, s.Name ?? ""));
            try
            {
                // The backup copy opens the database shared because the window may already have it
                // open.
                using (FileStream from = OpenShared(path))
                using (FileStream to = File.Create(path + "_backup"))
                    from.CopyTo(to);
            }
            catch (Exception ex)
            {
                Log("Database backup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A requested song file is stored in the temp folder beside the database and handed to the
        /// song at the index it has now. Files for freed requests, or no longer in the song, are
        /// dropped.
        /// </summary>
        private void OnSongFile(Stream i)
        {
            int reqId = ReadInt(i);
            string tabletPath = ReadString(i);
            ConnectionRequest req;
            lock (_requests)
                _requests.TryGetValue(reqId, out req);
            // The file is matched to the song's current Images by tablet path. The result is -1
            // when the request was freed or the path is gone, and the blob is then skipped so the
            // stream stays aligned.
            int index = (req == null || tabletPath == null) ? -1 : req.song.Images.IndexOf(tabletPath);
            if (index < 0)
            {
                CopyExact(i, Stream.Null, ReadLong(i));
                return;
            }

            string dir = Path.Combine(Path.GetDirectoryName(DBManager.GetDatabasePath()), "temp");
            Directory.CreateDirectory(dir);
            // For example, request 3, index 1 and tablet path ".../score.pdf" give
            // "3_1_score.pdf". The prefixes keep files from different requests and pages apart.
            string file = Path.Combine(dir, reqId + "_" + index + "_" + Path.GetFileName(tabletPath));
            // False means the tablet sent length -1 and there are no bytes to read.
            if (!ReadBlobToFile(i, file))
            {
                Log("Tablet has no file " + tabletPath);
                return;
            }
            // LocalImages is filled before the handler is told, so the handler already sees the
            // file.
            req.song.LocalImages[index] = file;
            Call(() => _handler.OnImageTransferred(req, index));
        }

        private void OnBackupData(Stream i)
        {
            int kb = ReadInt(i);
            int permille = ReadInt(i);
            long left = ReadLong(i);
            // The data is read in chunks of at most 1 MiB. For 2.5 MiB the buffer is 1 MiB and the
            // chunks are 1, 1 and 0.5 MiB.
            byte[] buf = new byte[(int)Math.Min(Math.Max(left, 0), 1 << 20)];
            while (left > 0)
            {
                int n = (int)Math.Min(left, buf.Length);
                ReadFully(i, buf, n);
                left -= n;
                if (_backupRunning)
                    Call(() => _handler.OnBackupProgress(kb, buf, 0, n));
            }
            if (_backupRunning)
                Call(() => _handler.OnBackupProgress(permille / 1000.0));
        }

        /// <summary>
        /// Runs once per session, from whichever thread ends it first: a connect that never got the
        /// database is reported as lost, an established session as disconnected.
        /// </summary>
        private void EndSession(Session s)
        {
            // Only the first caller gets 0 back and goes on; every later caller returns.
            if (Interlocked.Exchange(ref s.Ended, 1) != 0)
                return;
            Close(s);
            lock (_sync)
            {
                // _cur is cleared only if it still points at this session.
                if (_cur == s)
                    _cur = null;
            }
            lock (_requests)
                _requests.Clear();
            Log(s.Established ? "Disconnected" : "Connection failed");

            // A running backup is reported as failed before the disconnect or lost callback.
            if (_backupRunning)
            {
                _backupRunning = false;
                Call(_handler.OnBackupFailed);
            }
            if (s.Established)
                Call(_handler.OnDisconnect);
            else
                Call(_handler.OnConnectionLost);
        }

        private static void Close(Session s)
        {
            try
            {
                // Shutdown and Close are tried separately, and each may throw on a socket that is
                // already closed.
                s.Socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            try
            {
                s.Socket.Close();
            }
            catch (Exception)
            {
            }
        }

        private void WaitForOwner()
        {
            while (_handler.Owner == null)
                Thread.Sleep(20);
        }

        private void ForwardAdbPort()
        {
            try
            {
                // The adb.exe beside the program is used if it is there, otherwise "adb" from the
                // PATH. The same port number is forwarded on both sides.
                string adb = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adb.exe");
                ProcessStartInfo info = new ProcessStartInfo(File.Exists(adb) ? adb : "adb", "forward tcp:" + _sendPort + " tcp:" + _sendPort);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                using (Process p = Process.Start(info))
                {
                    // Waits at most 10 s for adb, then goes on either way.
                    if (p.WaitForExit(10000))
                        Log("adb forward exit code " + p.ExitCode);
                    else
                        Log("adb forward timed out");
                }
            }
            catch (Exception ex)
            {
                Log("adb forward failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Lists the tablets that announce themselves, while there is no session.
        /// </summary>
        private void Listen()
        {
            WaitForOwner();
            try
            {
                while (true)
                {
                    // A datagram holds the magic, the protocol, a paid flag, a TCP port and a
                    // name.
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = _udp.Receive(ref from);
                    try
                    {
                        MemoryStream m = new MemoryStream(data);
                        // Announcements are ignored while a session exists, and a malformed
                        // datagram is dropped by the inner catch.
                        if (ReadInt(m) != MAGIC || ReadInt(m) != PROTOCOL || _cur != null)
                            continue;
                        int isPaid = ReadInt(m) != 0 ? 1 : 0;
                        // The endpoint uses the sender's address with the port the tablet
                        // announced.
                        IPEndPoint ep = new IPEndPoint(from.Address, ReadInt(m));
                        string name = ReadString(m) ?? "";
                        Call(() => _handler.OnTabletInfo(isPaid, name, ep));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when CloseBroadcast closes the client and the pending Receive throws.
                Log("Listener closed: " + ex.Message);
            }
        }

        #endregion

        #region sending

        private void SendLoop()
        {
            // Runs jobs one at a time in the order they were queued. The private queue is never
            // completed, so the background thread waits for work for the life of the process.
            foreach (Action job in _queue.GetConsumingEnumerable())
                job();
        }

        /// <summary>
        /// Queues work for the sender thread. False, with nothing queued, when there is no session.
        /// </summary>
        private bool Enqueue(TaskProgress p, Action<Session> work)
        {
            // The session is captured now, and the job is skipped if that session has ended by the
            // time it runs. Work is therefore never sent on a later session.
            Session s = Live();
            if (s == null)
                return false;
            _queue.Add(() =>
            {
                if (s.Ended != 0)
                    return;
                try
                {
                    work(s);
                }
                catch (Exception ex)
                {
                    // A failed job finishes its progress with "Tablet Error", and the sender
                    // thread moves on to the next job.
                    Log("Send failed: " + ex.Message);
                    Finish(p, "Tablet Error");
                }
            });
            return true;
        }

        /// <summary>
        /// Writes one whole message under the send lock. Any failure closes the link, since a
        /// message cut short would leave the tablet out of step.
        /// </summary>
        private void Send(Session s, Action<Stream> write)
        {
            _sendLock.Wait();
            try
            {
                // The stream is made per message without owning the socket, and Flush pushes out
                // whatever is still buffered.
                BufferedStream o = new BufferedStream(new NetworkStream(s.Socket, false), 65536);
                write(o);
                o.Flush();
            }
            catch (Exception)
            {
                // Closing the socket makes the session thread's read fail, and that thread then
                // runs EndSession.
                Close(s);
                throw;
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private static List<string[]> FilesToSend(Song song)
        {
            List<string[]> files = new List<string[]>();
            // Each pair is a local path and a tablet path, for images that did not come from the
            // tablet and have a local copy.
            for (int i = 0; i < song.Images.Count; i++)
            {
                if (!song.FromAndroid[i] && song.LocalImages[i] != null)
                    files.Add(new string[] { song.LocalImages[i], song.Images[i] });
            }
            return files;
        }

        private void SendFiles(Session s, List<string[]> files, List<string> localFilesToDelete)
        {
            _sending = true;
            try
            {
                foreach (string[] f in files)
                {
                    Send(s, o =>
                    {
                        // Message 5 carries one file: its tablet path and its contents.
                        PutInt(o, 5);
                        PutString(o, f[1]);
                        using (FileStream fs = OpenShared(f[0]))
                            PutBlob(o, fs);
                    });
                }
            }
            finally
            {
                _sending = false;
            }
            // Local files are deleted only after every upload has succeeded. A throwing Send skips
            // this step.
            foreach (string f in localFilesToDelete)
            {
                try
                {
                    File.Delete(f);
                }
                catch (Exception)
                {
                }
            }
        }

        private void SendDatabaseFile(Session s)
        {
            _sending = true;
            try
            {
                // The database goes out whole as message 6.
                using (FileStream fs = OpenShared(DBManager.GetDatabasePath()))
                    Send(s, o => { PutInt(o, 6); PutBlob(o, fs); });
            }
            finally
            {
                _sending = false;
            }
        }

        private static void Finish(TaskProgress p, string text)
        {
            if (p == null)
                return;
            try
            {
                // Adding 1 completes the one-step task. A null progress is ignored, and UI errors
                // are swallowed.
                p.Progress += 1;
                p.IsFinished = true;
                p.DisplayedText = text;
                p.UpdateOwner();
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region helpers

        private void StartThread(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }

        private void Call(Action callback)
        {
            try
            {
                // The callback runs on the current thread. Its exceptions are logged so a failing
                // handler does not end the session or sender thread.
                callback();
            }
            catch (Exception ex)
            {
                Log("Callback failed: " + ex);
            }
        }

        // Files are opened for shared reading, since the library database stays open in SQLite.
        private static FileStream OpenShared(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        private static void PutInt(Stream o, int v)
        {
            // Big-endian, so 0x01020304 is written as 01 02 03 04.
            o.WriteByte((byte)(v >> 24));
            o.WriteByte((byte)(v >> 16));
            o.WriteByte((byte)(v >> 8));
            o.WriteByte((byte)v);
        }

        private static void PutLong(Stream o, long v)
        {
            PutInt(o, (int)(v >> 32));
            PutInt(o, (int)v);
        }

        private static void PutString(Stream o, string v)
        {
            // Null is sent as length -1, and "" as length 0.
            if (v == null)
            {
                PutInt(o, -1);
                return;
            }
            byte[] b = Encoding.UTF8.GetBytes(v);
            PutInt(o, b.Length);
            o.Write(b, 0, b.Length);
        }

        private static void PutStrings(Stream o, List<string> v)
        {
            PutInt(o, v.Count);
            foreach (string s in v)
                PutString(o, s);
        }

        private static void PutBlob(Stream o, Stream data)
        {
            // The length is taken up front, so the stream must be seekable, and exactly that many
            // bytes must follow.
            long len = data.Length;
            PutLong(o, len);
            CopyExact(data, o, len);
        }

        private static void ReadFully(Stream i, byte[] buf, int len)
        {
            for (int off = 0; off < len; )
            {
                // Read may return fewer bytes than asked, so it is called until the buffer is
                // full. A return of 0 means the stream ended early.
                int n = i.Read(buf, off, len - off);
                if (n <= 0)
                    throw new EndOfStreamException();
                off += n;
            }
        }

        private static int ReadInt(Stream i)
        {
            byte[] b = new byte[4];
            ReadFully(i, b, 4);
            // Shifting b[0] into the top byte restores the sign, so FF FF FF FF reads as -1.
            return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
        }

        private static long ReadLong(Stream i)
        {
            long high = ReadInt(i);
            // The low half is cast to uint so its sign bit cannot fill the high half. High 0 and
            // low -1 give 4294967295, not -1.
            return (high << 32) | (uint)ReadInt(i);
        }

        private static string ReadString(Stream i)
        {
            int len = ReadInt(i);
            // Any other negative length makes the array allocation throw, which ends the session.
            if (len == -1)
                return null;
            byte[] b = new byte[len];
            ReadFully(i, b, len);
            return Encoding.UTF8.GetString(b);
        }

        private static List<string> ReadStrings(Stream i)
        {
            List<string> list = new List<string>();
            for (int n = ReadInt(i); n > 0; n--)
                list.Add(ReadString(i));
            return list;
        }

        /// <summary>
        /// Reads a blob into a new file. False, with no file written, when the blob is absent.
        /// </summary>
        private static bool ReadBlobToFile(Stream i, string file)
        {
            // A negative length marks an absent blob.
            long len = ReadLong(i);
            if (len < 0)
                return false;
            using (FileStream fs = File.Create(file))
                CopyExact(i, fs, len);
            return true;
        }

        private static void CopyExact(Stream from, Stream to, long len)
        {
            byte[] buf = new byte[65536];
            // Copies in pieces of up to 64 KiB and throws if the source ends before len bytes. A
            // len of zero or less copies nothing.
            while (len > 0)
            {
                int n = from.Read(buf, 0, (int)Math.Min(len, buf.Length));
                if (n <= 0)
                    throw new EndOfStreamException();
                to.Write(buf, 0, n);
                len -= n;
            }
        }

        #endregion
    }
}
