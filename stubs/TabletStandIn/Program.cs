// Stand-in for the tablet, a device this machine lacks. It plays the tablet's side of the protocol
// that the companion's SocketConnector speaks, on loopback only, so that
// the companion's connection code runs without a tablet. Everything it answers comes from what it
// holds on disk: <root>/mobilesheets.db, built and read through the project's own LibraryStorage,
// and the files under <root>/storage. It always reports the free version.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LibraryStorage;

namespace TabletStandIn
{
    /// <summary>
    /// Main runs one of two commands: seed adds files as songs through LibraryDataManager and
    /// copies them under the storage folder, and serve answers a companion over TCP. Serve handles
    /// one connection at a time, and while none is open, a background thread sends a UDP discovery
    /// datagram to port 8888 every 2 s, guided by the volatile _connected flag. Session reads a
    /// big-endian message id and then that message's fields, replying on the same stream where the
    /// message calls for it. A backup instead runs on a task that shares that stream, and _sendLock
    /// keeps whole messages from interleaving; ending the session cancels that task. Tablet paths
    /// become local files through MapPath, which gives null for any path that would lead out of the
    /// storage folder.
    /// </summary>
    public static class Program
    {
        private const int ProtocolVersion = 1;
        private const int DiscoveryMagic = 0x4D534354;          //'MSCT'
        private const int BroadcastPort = 8888;
        private const int BackupVersion3Code = 1234567892;
        private const long BackupMagicKey = 1287706427353294236L;
        private const int MaxChunk = 1 << 20;
        private const string SdPath = "/sdcard/Library";
        private const string RemovableRoot = "/extSdCard/Library/";
        private static readonly string[] AudioExtensions = { ".3gp", ".mp4", ".m4a", ".aac", ".flac", ".mp3", ".mid",
            ".xmf", ".mxmf", ".rtttl", ".rtx", ".ota", ".imy", ".ogg", ".wav", ".wma" };

        private static string _root;
        private static string _name = "Stand-in Tablet";
        private static int _version = 40;
        private static int _port = 16569;
        private static string _removablePath = RemovableRoot;
        private static volatile bool _connected;
        private static readonly object _sendLock = new object();

        private static string DbPath
        {
            get { return Path.Combine(_root, "mobilesheets.db"); }
        }

        private static string StorageDir
        {
            get { return Path.Combine(_root, "storage"); }
        }

        public static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "seed")
            {
                _root = Path.GetFullPath(args[1]);
                return Seed(args.Skip(2).ToList());
            }
            if (args.Length >= 2 && args[0] == "serve")
            {
                for (int i = 2; i < args.Length; i++)
                {
                    bool hasValue = i + 1 < args.Length;
                    if (args[i] == "--name" && hasValue) _name = args[++i];
                    else if (args[i] == "--version" && hasValue && int.TryParse(args[i + 1], out _version)) i++;
                    else if (args[i] == "--port" && hasValue && int.TryParse(args[i + 1], out _port)) i++;
                    else if (args[i] == "--no-removable") _removablePath = "";
                    else return Usage();
                }
                _root = Path.GetFullPath(args[1]);
                return Serve();
            }
            return Usage();
        }

        private static int Usage()
        {
            Console.Error.WriteLine("usage: TabletStandIn seed <root> <image-or-pdf>...");
            Console.Error.WriteLine("       TabletStandIn serve <root> [--name NAME] [--version 40] [--port 16569] [--no-removable]");
            return 2;
        }

        private static void Log(string line)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + line);
        }

        #region Library on disk

        /// <summary>
        /// Adds one song per file, as a batch import with the program's default artist, album and
        /// genre does, on SD storage, then copies each file to where its song's image points.
        /// </summary>
        private static int Seed(List<string> files)
        {
            LibraryDataManager ldm = OpenLibrary();
            if (ldm == null)
            {
                return 1;
            }
            try
            {
                foreach (string file in files)
                {
                    if (!File.Exists(file))
                    {
                        Console.Error.WriteLine("No such file: " + file);
                        return 1;
                    }
                    bool isPdf = Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
                    int pages = isPdf ? CountPdfPages(file) : 1;
                    List<string> images = new List<string> { file };
                    List<float> zooms = Enumerable.Repeat(100f, pages).ToList();
                    // AddSong renames the image to /sdcard/Library/<name>_<id><ext> (storage 1 = SD).
                    Song song = ldm.AddSong(Path.GetFileNameWithoutExtension(file), "Unknown", "Unknown", pages, 0, isPdf, images,
                        "Instrumental", 0, new List<string>(), new List<string>(), zooms, 0, 0, "", 1, SdPath, RemovableRoot, "", false, false);
                    if (song == null)
                    {
                        Console.Error.WriteLine("Could not add " + file + ": " + ldm.LastError);
                        return 1;
                    }
                    string dest = MapPath(song.Images[0]);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    File.Copy(file, dest, true);
                    Console.WriteLine("Song " + song.Id + " \"" + song.Title + "\" (" + pages + " page(s)): " + song.Images[0]);
                }
            }
            finally
            {
                ldm.CloseDatabase();
            }
            StampVersion();
            return 0;
        }

        /// <summary>
        /// Opens <root>/mobilesheets.db, creating the schema when the file is new.
        /// </summary>
        private static LibraryDataManager OpenLibrary()
        {
            Directory.CreateDirectory(_root);
            LibraryDataManager ldm = new LibraryDataManager(_version);
            if (!ldm.PopulateLibraryObjects(DbPath, true))
            {
                Console.Error.WriteLine("Could not open " + DbPath + ": " + ldm.LastError);
                return null;
            }
            return ldm;
        }

        /// <summary>
        /// The tablet's database carries the current schema version, which the companion only reads.
        /// </summary>
        private static void StampVersion()
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + DbPath))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA user_version = 14", conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Counts the page objects of a PDF; 1 when none can be seen (e.g. inside compressed object streams).
        /// </summary>
        private static int CountPdfPages(string file)
        {
            string text = Encoding.Latin1.GetString(File.ReadAllBytes(file));
            int count = Regex.Matches(text, @"/Type\s*/Page(?![A-Za-z])").Count;
            return Math.Max(count, 1);
        }

        /// <summary>
        /// Tablet path to local file: "/x/y" is <root>/storage/x/y, a bare name lies in
        /// <root>/storage/internal. Null for a path that would leave the storage folder.
        /// </summary>
        private static string MapPath(string tabletPath)
        {
            if (string.IsNullOrEmpty(tabletPath))
            {
                return null;
            }
            string rel = tabletPath.StartsWith("/") ? tabletPath.Substring(1) : "internal/" + tabletPath;
            if (rel.Split('/', '\\').Contains(".."))
            {
                return null;
            }
            string storage = Path.GetFullPath(StorageDir);
            string local = Path.GetFullPath(Path.Combine(storage, rel));
            return local.StartsWith(storage + Path.DirectorySeparatorChar) ? local : null;
        }

        private static string TabletPath(string local)
        {
            string rel = Path.GetRelativePath(StorageDir, local).Replace(Path.DirectorySeparatorChar, '/');
            return rel.StartsWith("internal/") ? rel.Substring("internal/".Length) : "/" + rel;
        }

        private static bool WriteTabletFile(string tabletPath, byte[] data)
        {
            string local = MapPath(tabletPath);
            if (local == null || data == null)
            {
                Log("  not written: " + tabletPath);
                return false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllBytes(local, data);
            Log("  wrote " + tabletPath + " (" + data.Length + " bytes)");
            return true;
        }

        private static void DeleteTabletFile(string tabletPath)
        {
            string local = MapPath(tabletPath);
            if (local != null && File.Exists(local))
            {
                File.Delete(local);
                Log("  deleted " + tabletPath);
            }
        }

        private static List<string> SongImages(int songId)
        {
            List<string> images = new List<string>();
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + DbPath))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT Image FROM Images WHERE SongId = @songId", conn))
                {
                    cmd.Parameters.AddWithValue("@songId", songId);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            images.Add(reader.GetString(0));
                        }
                    }
                }
            }
            return images;
        }

        #endregion

        #region Serving

        private static int Serve()
        {
            if (!File.Exists(DbPath))
            {
                // An empty library, made the same way seed makes one.
                if (Seed(new List<string>()) != 0)
                {
                    return 1;
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, _port);
            listener.Start();
            new Thread(Announce) { IsBackground = true }.Start();
            Log("Serving " + _root + " as \"" + _name + "\" (version " + _version + ", free) on 127.0.0.1:" + _port);
            while (true)
            {
                Socket client = listener.AcceptSocket();
                _connected = true;
                Log("Companion connected from " + client.RemoteEndPoint);
                try
                {
                    Session(client);
                }
                catch (Exception ex)
                {
                    Log("Session error: " + ex.Message);
                }
                finally
                {
                    client.Close();
                    _connected = false;
                    Log("Companion disconnected");
                }
            }
        }

        /// <summary>
        /// Announces this tablet to the companion on the same machine every 2 s while none is connected.
        /// </summary>
        private static void Announce()
        {
            MemoryStream datagram = new MemoryStream();
            WriteI32(datagram, DiscoveryMagic);
            WriteI32(datagram, ProtocolVersion);
            WriteBool(datagram, false);
            WriteI32(datagram, _port);
            WriteStr(datagram, _name);
            IPEndPoint target = new IPEndPoint(IPAddress.Loopback, BroadcastPort);
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                while (true)
                {
                    if (!_connected)
                    {
                        try
                        {
                            udp.Send(datagram.GetBuffer(), (int)datagram.Length, target);
                        }
                        catch (SocketException) { }
                    }
                    Thread.Sleep(2000);
                }
            }
        }

        private static void Session(Socket client)
        {
            NetworkStream output = new NetworkStream(client, false);
            Stream input = new BufferedStream(output);
            Task backup = null;
            CancellationTokenSource cancel = null;
            try
            {
                while (true)
                {
                    int id;
                    try
                    {
                        id = ReadI32(input);
                    }
                    catch (EndOfStreamException)
                    {
                        return;
                    }
                    MemoryStream msg;
                    switch (id)
                    {
                        case 1: //HELLO
                            int protocol = ReadI32(input);
                            int companion = ReadI32(input);
                            Log("HELLO protocol " + protocol + ", companion " + companion);
                            msg = Message(101);
                            WriteI32(msg, _version);
                            WriteBool(msg, false);
                            WriteStr(msg, _name);
                            Send(output, msg);
                            msg = Message(106);
                            WriteBlob(msg, File.ReadAllBytes(DbPath));
                            Send(output, msg);
                            break;
                        case 2: //GET_SD_PATHS
                            Log("GET_SD_PATHS");
                            msg = Message(102);
                            WriteStr(msg, SdPath);
                            WriteStr(msg, _removablePath);
                            Send(output, msg);
                            break;
                        case 3: //GET_MUSIC_LIBRARY
                            Log("GET_MUSIC_LIBRARY");
                            Send(output, MusicLibrary());
                            break;
                        case 4: //GET_SONG_FILES
                            int requestId = ReadI32(input);
                            List<string> paths = ReadStrs(input);
                            Log("GET_SONG_FILES " + requestId + ": " + string.Join(", ", paths));
                            foreach (string path in paths)
                            {
                                string local = MapPath(path);
                                msg = Message(104);
                                WriteI32(msg, requestId);
                                WriteStr(msg, path);
                                WriteBlob(msg, local != null && File.Exists(local) ? File.ReadAllBytes(local) : null);
                                Send(output, msg);
                            }
                            break;
                        case 5: //PUT_FILE
                            string filePath = ReadStr(input);
                            byte[] data = ReadBlob(input);
                            Log("PUT_FILE " + filePath);
                            WriteTabletFile(filePath, data);
                            break;
                        case 6: //PUT_DATABASE
                            byte[] db = ReadBlob(input);
                            Log("PUT_DATABASE " + (db == null ? "(absent)" : db.Length + " bytes"));
                            if (db != null)
                            {
                                File.WriteAllBytes(DbPath + ".tmp", db);
                                File.Move(DbPath + ".tmp", DbPath, true);
                            }
                            break;
                        case 7: //DELETE_FILES
                            List<string> doomed = ReadStrs(input);
                            Log("DELETE_FILES " + string.Join(", ", doomed));
                            doomed.ForEach(DeleteTabletFile);
                            break;
                        case 8: //DELETE_SONG_FILES
                            int songId = ReadI32(input);
                            Log("DELETE_SONG_FILES " + songId);
                            SongImages(songId).ForEach(DeleteTabletFile);
                            break;
                        case 9: //PUT_TRACKS
                            Send(output, PutTracks(input));
                            break;
                        case 10: //BACKUP_START
                            bool audio = ReadBool(input);
                            bool removable = ReadBool(input);
                            Log("BACKUP_START audio " + audio + ", removable " + removable);
                            // A backup still winding down after a cancel ends (with its 112) first.
                            if (backup != null)
                            {
                                backup.Wait();
                            }
                            cancel = new CancellationTokenSource();
                            CancellationToken token = cancel.Token;
                            backup = Task.Run(() => Backup(output, audio, removable, token));
                            break;
                        case 11: //BACKUP_CANCEL
                            Log("BACKUP_CANCEL");
                            if (backup != null && !backup.IsCompleted)
                            {
                                cancel.Cancel();
                            }
                            break;
                        default:
                            // Also RESTORE (31): a free tablet is never offered a restore.
                            Log("Unknown message id " + id + ", closing the connection");
                            return;
                    }
                }
            }
            finally
            {
                if (cancel != null)
                {
                    cancel.Cancel();
                }
            }
        }

        private static MemoryStream MusicLibrary()
        {
            List<string> files = new List<string>();
            if (Directory.Exists(StorageDir))
            {
                files = Directory.EnumerateFiles(StorageDir, "*", SearchOption.AllDirectories)
                    .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f, StringComparer.Ordinal).ToList();
            }
            MemoryStream msg = Message(103);
            WriteI32(msg, files.Count);
            foreach (string file in files)
            {
                string title = Path.GetFileNameWithoutExtension(file);
                int dash = title.IndexOf(" - ", StringComparison.Ordinal);
                WriteStr(msg, title);
                WriteStr(msg, Path.GetFileName(Path.GetDirectoryName(file)));
                WriteStr(msg, dash > 0 ? title.Substring(0, dash) : "Unknown");
                WriteStr(msg, TabletPath(file));
            }
            return msg;
        }

        private static MemoryStream PutTracks(Stream input)
        {
            int storage = ReadI32(input);
            bool useSubdir = ReadBool(input);
            string dir = ReadStr(input);
            int count = ReadI32(input);
            Log("PUT_TRACKS storage " + storage + ", subdir " + useSubdir + " \"" + dir + "\", " + count + " file(s)");
            string root = storage == 1 && _removablePath.Length > 0 ? _removablePath.TrimEnd('/') : SdPath;
            List<string> written = new List<string>();
            for (int i = 0; i < count; i++)
            {
                string fileName = ReadStr(input);
                byte[] data = ReadBlob(input);
                string path = root + "/" + (useSubdir && !string.IsNullOrEmpty(dir) ? dir + "/" : "") + fileName;
                if (WriteTabletFile(path, data))
                {
                    written.Add(path);
                }
            }
            MemoryStream msg = Message(109);
            WriteStrs(msg, written);
            return msg;
        }

        /// <summary>
        /// Streams a version-3 backup of the database and every song's files (section 2.3), in
        /// chunks of at most 1 MiB, then BACKUP_END (also when cancelled) or BACKUP_FAILED.
        /// </summary>
        private static void Backup(Stream output, bool audio, bool removable, CancellationToken token)
        {
            try
            {
                byte[] db = File.ReadAllBytes(DbPath);
                List<Song> songs = BackupSongs(db);
                long total = 4 + 8 + db.Length + 16L * Math.Max(songs.Count, 1);
                foreach (Song song in songs)
                {
                    foreach (string path in song.Images)
                    {
                        string local = BackupSource(path, false, audio, removable);
                        total += 8 + (local == null ? 0 : new FileInfo(local).Length);
                    }
                    foreach (string path in song.AudioFiles)
                    {
                        string local = BackupSource(path, true, audio, removable);
                        total += 8 + (local == null ? 0 : new FileInfo(local).Length);
                    }
                }
                long sent = 0;

                // One entry as BACKUP_DATA chunks; false once the backup is cancelled.
                bool SendEntry(byte[] head, byte[] body)
                {
                    byte[] all = head.Concat(body).ToArray();
                    int offset = 0;
                    do
                    {
                        if (token.IsCancellationRequested)
                        {
                            return false;
                        }
                        int len = Math.Min(MaxChunk, all.Length - offset);
                        offset += len;
                        sent += len;
                        MemoryStream msg = Message(111);
                        WriteI32(msg, (all.Length - offset) / 1024);
                        WriteI32(msg, (int)(sent * 1000 / total));
                        WriteBlob(msg, all, offset - len, len);
                        Send(output, msg);
                    } while (offset < all.Length);
                    return true;
                }

                SendBackupFile(output, null, null, db.Length);
                MemoryStream head = new MemoryStream();
                WriteI32(head, BackupVersion3Code);
                WriteI64(head, db.Length);
                bool going = SendEntry(head.ToArray(), db);
                if (songs.Count == 0)
                {
                    going = going && SendEntry(SongHeader(-1), new byte[0]);
                }
                foreach (Song song in songs)
                {
                    if (!going)
                    {
                        break;
                    }
                    // [MAGIC][id] goes before the song's first entry, or alone when it has none.
                    byte[] prefix = SongHeader(song.Id);
                    List<string> paths = song.Images.Concat(song.AudioFiles).ToList();
                    for (int i = 0; i < paths.Count && going; i++)
                    {
                        string local = BackupSource(paths[i], i >= song.Images.Count, audio, removable);
                        byte[] data = local == null ? new byte[0] : File.ReadAllBytes(local);
                        SendBackupFile(output, paths[i], song.Title, data.Length);
                        MemoryStream entry = new MemoryStream();
                        entry.Write(prefix, 0, prefix.Length);
                        WriteI64(entry, data.Length);
                        prefix = new byte[0];
                        going = SendEntry(entry.ToArray(), data);
                    }
                    if (prefix.Length > 0)
                    {
                        going = going && SendEntry(prefix, new byte[0]);
                    }
                }
                Log("Backup " + (going ? "sent, " + sent + " bytes" : "cancelled"));
                Send(output, Message(112));
            }
            catch (Exception ex)
            {
                Log("Backup failed: " + ex.Message);
                try
                {
                    Send(output, Message(113));
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The songs a backup reader finds in these database bytes, in id order.
        /// </summary>
        private static List<Song> BackupSongs(byte[] db)
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, db);
            LibraryDataManager ldm = new LibraryDataManager(int.MaxValue);
            try
            {
                if (!ldm.PopulateLibraryObjects(file, true))
                {
                    throw new IOException(ldm.LastError);
                }
                return ldm.Songs.OrderBy(s => s.Id).ToList();
            }
            finally
            {
                ldm.CloseDatabase();
                File.Delete(file);
            }
        }

        /// <summary>
        /// The local file whose bytes go into the backup, or null for a zero-length entry:
        /// audio left out, removable storage left out, or a missing file.
        /// </summary>
        private static string BackupSource(string tabletPath, bool isAudio, bool audio, bool removable)
        {
            if ((isAudio && !audio) || (!removable && tabletPath.StartsWith("/extSdCard/")))
            {
                return null;
            }
            string local = MapPath(tabletPath);
            return local != null && File.Exists(local) ? local : null;
        }

        private static void SendBackupFile(Stream output, string path, string title, long size)
        {
            MemoryStream msg = Message(110);
            WriteStr(msg, path);
            WriteStr(msg, title);
            WriteI32(msg, (int)(size / 1024));
            Send(output, msg);
        }

        private static byte[] SongHeader(long songId)
        {
            MemoryStream header = new MemoryStream();
            WriteI64(header, BackupMagicKey);
            WriteI64(header, songId);
            return header.ToArray();
        }

        #endregion

        #region Wire encoding (big-endian; str = i32 count + UTF-8, -1 null; blob = i64 count + bytes, -1 absent)

        private static MemoryStream Message(int id)
        {
            MemoryStream msg = new MemoryStream();
            WriteI32(msg, id);
            return msg;
        }

        private static void Send(Stream output, MemoryStream msg)
        {
            lock (_sendLock)
            {
                output.Write(msg.GetBuffer(), 0, (int)msg.Length);
            }
        }

        private static void WriteI32(Stream s, int value)
        {
            byte[] b = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(b, value);
            s.Write(b, 0, 4);
        }

        private static void WriteI64(Stream s, long value)
        {
            byte[] b = new byte[8];
            BinaryPrimitives.WriteInt64BigEndian(b, value);
            s.Write(b, 0, 8);
        }

        private static void WriteBool(Stream s, bool value)
        {
            WriteI32(s, value ? 1 : 0);
        }

        private static void WriteStr(Stream s, string value)
        {
            if (value == null)
            {
                WriteI32(s, -1);
                return;
            }
            byte[] b = Encoding.UTF8.GetBytes(value);
            WriteI32(s, b.Length);
            s.Write(b, 0, b.Length);
        }

        private static void WriteStrs(Stream s, List<string> values)
        {
            WriteI32(s, values.Count);
            values.ForEach(v => WriteStr(s, v));
        }

        private static void WriteBlob(Stream s, byte[] value)
        {
            WriteBlob(s, value, 0, value == null ? 0 : value.Length);
        }

        private static void WriteBlob(Stream s, byte[] value, int offset, int len)
        {
            if (value == null)
            {
                WriteI64(s, -1);
                return;
            }
            WriteI64(s, len);
            s.Write(value, offset, len);
        }

        private static byte[] ReadBytes(Stream s, long count)
        {
            if (count < 0 || count > int.MaxValue)
            {
                throw new InvalidDataException("Bad length " + count);
            }
            byte[] b = new byte[count];
            s.ReadExactly(b, 0, b.Length);
            return b;
        }

        private static int ReadI32(Stream s)
        {
            return BinaryPrimitives.ReadInt32BigEndian(ReadBytes(s, 4));
        }

        private static long ReadI64(Stream s)
        {
            return BinaryPrimitives.ReadInt64BigEndian(ReadBytes(s, 8));
        }

        private static bool ReadBool(Stream s)
        {
            return ReadI32(s) != 0;
        }

        private static string ReadStr(Stream s)
        {
            int count = ReadI32(s);
            return count == -1 ? null : Encoding.UTF8.GetString(ReadBytes(s, count));
        }

        private static List<string> ReadStrs(Stream s)
        {
            int count = ReadI32(s);
            List<string> values = new List<string>();
            for (int i = 0; i < count; i++)
            {
                values.Add(ReadStr(s));
            }
            return values;
        }

        private static byte[] ReadBlob(Stream s)
        {
            long count = ReadI64(s);
            return count == -1 ? null : ReadBytes(s, count);
        }

        #endregion
    }
}
