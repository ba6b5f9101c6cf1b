using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Data.SQLite;
using System.Collections.Generic;

namespace LibraryStorage
{
	/// <summary>
	/// Nearly all members are protected and AddNewArtist is virtual, so the song-level operations
	/// (adding and loading) are meant to be driven from derived types; the public surface is
	/// opening, closing, flushing, the recent list, raw commands, lookups and removal.
	/// </summary>
	public class DBManager
	{
        /// <summary>
        /// Set by OpenOrCreateDatabase and set back to null by CloseDatabase. The query methods use
        /// it without checking it, so calling them before a successful open or after closing fails
        /// inside their try blocks; RemoveSong, deleteGroupList, AddNookPragma and CreateTables'
        /// BeginTransaction have no such guard and throw instead.
        /// </summary>
        protected SQLiteConnection _conn;              //Database connection
        /// <summary>
        /// Holds the full exception text (type, message and stack trace) from the most recent catch
        /// that records errors. Nothing ever clears it, so after a later successful call it can
        /// still show an older failure; check a method's return value first and read this only
        /// after a false or null result.
        /// </summary>
        protected String _lastError;                    //Last database error

        //Dictionaries per object type
        protected bool _createDictionaries = false;
        /// <summary>
        /// Keyed by artist name, book title and genre type. The keys use the default ordinal,
        /// case-sensitive string comparer, so "Bach" and "bach" are different entries. When two
        /// rows share a key, the one read or added last replaces the earlier entry.
        /// </summary>
        protected Dictionary<string, Artist> _artistLookup;
        protected Dictionary<string, Book> _bookLookup;
        protected Dictionary<string, Genre> _genreLookup;

        /// <summary>
        /// Value given to the constructor. Below 35 it selects the older schema path: DB_VERSION
        /// drops to 8, the version-8 DrawMode step runs, the Annotations drop in the version-9 step
        /// is skipped, and AttemptRepair runs when the file is already at the target version.
        /// </summary>
        protected int _tabletVersion = 1;

        public int DB_VERSION = 14;

        /// <summary>
        /// Example: new DBManager(34) sets DB_VERSION to 8, so a file at user_version 8 is not
        /// upgraded but gets AttemptRepair. new DBManager(35) keeps 14, and a file at 14 is opened
        /// with no schema work.
        /// </summary>
        public DBManager(int tabletVersion)
        {
            _tabletVersion = tabletVersion;
            if (_tabletVersion < 35) DB_VERSION = 8;
        }

        public bool CreateDictionaries
        {
            get { return _createDictionaries; }
            set { _createDictionaries = value; }
        }

        public String LastError
        {
            get { return _lastError; }
        }

        /**
         * Get the database file path.
         * 
         * @return The database file path.
         */
        public static String GetDatabasePath()
        {
            // Joins the user's application-data folder and two fixed subfolders with the
            // platform's directory separator, so the location depends only on the current user
            // account.
            String path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) +
    System.IO.Path.DirectorySeparatorChar +
    "Cynonix" +
    System.IO.Path.DirectorySeparatorChar +
    "MobileSheetsCompanion";
            // The folder is created here, so callers can pass the result straight to
            // SQLiteConnection.CreateFile. Calling this method only to read the path still creates
            // the directory.
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            // The file name is fixed, so every instance that opens through the bool overload uses
            // the same database file for a given user.
            return path + System.IO.Path.DirectorySeparatorChar + "mobilesheets.db";
        }

        /**
         * Open or create the database as necessary.
         * 
         * @param isNook If this database will be on a nook or not.
         * @return If the operation completed successfully.
         */
        public bool OpenOrCreateDatabase(bool isNook)
        {
            // The existence check happens before CreateFile. The saved flag later decides whether
            // CreateTables runs again after the version check.
            String dbFile = GetDatabasePath();
            bool exists = File.Exists(dbFile);
            try
            {
                // CreateFile makes an empty file. SQLite reports user_version 0 for it, so a new
                // file always goes through UpgradeDatabase(0) below before tables are created a
                // second time.
                if (!exists) SQLiteConnection.CreateFile(dbFile);
                _conn = new SQLiteConnection("Data Source=" + dbFile);
                _conn.Open();

                if (isNook) AddNookPragma();
                // user_version is the integer SQLite keeps in the file header. The query returns
                // exactly one row with one column, so one Read and GetInt32(0) get it.
                SQLiteCommand cmd = new SQLiteCommand("PRAGMA user_version",
                    _conn);
                SQLiteDataReader reader = cmd.ExecuteReader();
                reader.Read();
                int dbVersion = reader.GetInt32(0);
                reader.Close();
                // Three cases: a file below DB_VERSION is upgraded; a file at or above DB_VERSION
                // with a tablet version under 35 gets the legacy Annotations table recreated if it
                // is missing; otherwise the file is left as it is. The bool returned by
                // UpgradeDatabase is not looked at here, so this method can still return true
                // after an upgrade step was rolled back.
                if (dbVersion < DB_VERSION)
                {
                    UpgradeDatabase(dbVersion);
                }
                else if(_tabletVersion < 35) AttemptRepair();
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
                return false;
            }
            // For a new file CreateTables runs a second time, after UpgradeDatabase(0) already
            // called it. Every statement in it uses IF NOT EXISTS, so the repeat only adds tables
            // still missing, and its result becomes this method's result.
            if (!exists)
            {
                return CreateTables();
            }
            return true;
        }

        /// <summary>
        /// wal_autocheckpoint=1 asks SQLite to checkpoint the write-ahead log as soon as it holds
        /// one page, which keeps the main database file up to date. It only matters when the
        /// database uses WAL journaling, and it applies to the current connection only.
        /// </summary>
        public void AddNookPragma()
        {
            SQLiteCommand cmd = new SQLiteCommand("PRAGMA wal_autocheckpoint=1", _conn);
            cmd.ExecuteNonQuery();
        }

        /**
         * Open or create the database as necessary.
         * 
         * @param file The database file path.
         * @return If the operation completed successfully.
         */
        public bool OpenOrCreateDatabase(String file)
        {
            try
            {
                _conn = new SQLiteConnection("Data Source=" + file);
                _conn.Open();
                SQLiteCommand cmd = new SQLiteCommand("PRAGMA user_version;", _conn);
                SQLiteDataReader reader = cmd.ExecuteReader();
                reader.Read();
                int dbVersion = reader.GetInt32(0);
                reader.Close();
                // A file at or above DB_VERSION is opened as it is. The return value of
                // UpgradeDatabase is not checked, so only an exception makes this method return
                // false.
                if (dbVersion < DB_VERSION)
                {
                    UpgradeDatabase(dbVersion);
                }
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
                return false;
            }
            return true;
        }

        /**
         * Upgrade the database file to newest version.
         * 
         * @param oldVersion The old version of the database.
         * @return If the operation completed successfully.
         */
        public bool UpgradeDatabase(int oldVersion)
        {
            // Creating missing tables first gives later steps their targets, for example Audios
            // for the version-5 audio move. Steps add up: a file at version 3 runs every block
            // from "below 4" onward. Each block depends only on oldVersion, and the blocks for 8
            // and 9 also depend on _tabletVersion. The CreateTables result is ignored.
            CreateTables();
            // Version-1 files: Genres gets a text Type column, and each row's Name value is read
            // as an integer and turned into text by Genre.ConvertTypeToString. A row that fails is
            // recorded in LastError and skipped. If the SELECT itself fails, for example because
            // Name is absent, the whole conversion is passed over without a record.
            if (oldVersion < 2)
            {
                try //in case the column already exists
                {
                    SQLiteCommand addCommand = new SQLiteCommand(
                        "ALTER TABLE Genres ADD COLUMN Type VARCHAR(255)", _conn);
                    addCommand.ExecuteNonQuery();
                }
                catch (Exception) { }

                try
                {
                    SQLiteCommand cmd = new SQLiteCommand("SELECT Id,Name FROM Genres",
                        _conn);
                    SQLiteDataReader reader = cmd.ExecuteReader();                
                    while (reader.Read())
                    {
                        try
                        {
                            int dbId = reader.GetInt32(0);
                            int type = reader.GetInt32(1);
                            String stringType = Genre.ConvertTypeToString(type);
                            // A new command is built for each row while the SELECT's reader stays
                            // open. The loop keeps reading from that reader, so reassigning cmd
                            // does not affect the iteration.
                            cmd = new SQLiteCommand("UPDATE Genres SET Type = @type WHERE Id = @id",
                                _conn);
                            cmd.Parameters.AddWithValue("@type", stringType);
                            cmd.Parameters.AddWithValue("@id", dbId);
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            _lastError = e.ToString();
                        }
                    }
                }
                catch (Exception) { }
            }

            // SQLite fills an added column with its DEFAULT for every existing row, so old songs
            // read ScrollSpeed 0 after this step and GlobalZoom 100 after the next one.
            if (oldVersion < 3)
            {
                try //in case the column already exists
                {
                    SQLiteCommand addCommand = new SQLiteCommand(
                        "ALTER TABLE Songs ADD COLUMN ScrollSpeed INTEGER DEFAULT 0", _conn);
                    addCommand.ExecuteNonQuery();
                }
                catch (Exception) { }


            }

            if (oldVersion < 4)
            {
                try //in case the column already exists
                {
                    SQLiteCommand addCommand = new SQLiteCommand(
                        "ALTER TABLE Songs ADD COLUMN GlobalZoom FLOAT DEFAULT 100", _conn);
                    addCommand.ExecuteNonQuery();
                }
                catch (Exception) { }
            }

            // The version-5 step runs in one transaction. It moves the per-song audio title and
            // file out of Songs into Audios, rebuilds Songs without those columns, turns Video
            // records into LocalTabMedia, rebuilds Genres with only Id and Type, and adds
            // Metronomes.Mode. Any failure not caught inside rolls all of it back and makes
            // UpgradeDatabase return false at once, so no later version step runs.
            if (oldVersion < 5)
            {
                SQLiteTransaction transaction = _conn.BeginTransaction();
                try
                {
                    // oldIds maps a position in audioTitles/audioFiles to a song id, which keeps
                    // the three collections aligned. Example: song 3 (title "Intro", file
                    // "a.mp3"), song 4 (empty title) and song 7 (both set) give 0→3 and 1→7, and
                    // song 4 gets no audio row.
                    Dictionary<int, int> oldIds = new Dictionary<int, int>();
                    int index = 0;
                    List<String> audioFiles = new List<String>();
                    List<String> audioTitles = new List<String>();
                    try //in case the old columns don't exist
                    {
                        SQLiteCommand cmd = new SQLiteCommand("SELECT Id,AudioTitle,AudioFile FROM Songs",
                            _conn);
                        SQLiteDataReader reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            try
                            {
                                // GetString throws on a null value, so a song with a null audio
                                // field is skipped like one with an empty field, and the error
                                // goes to LastError.
                                String audioTitle = reader.GetString(1);
                                String audioFile = reader.GetString(2);
                                if (audioTitle.Length > 0 && audioFile.Length > 0)
                                {
                                    int id = reader.GetInt32(0);
                                    audioTitles.Add(audioTitle);
                                    audioFiles.Add(audioFile);
                                    oldIds[index] = id;
                                    index++;
                                }
                            }
                            catch (Exception e){
                                _lastError = e.ToString();
                            }
                        }
                        reader.Close();
                    }
                    catch (Exception) { }

                    // Songs is rebuilt to remove AudioTitle and AudioFile. The kept columns are
                    // copied into a temporary table, Songs is dropped and recreated, and the rows
                    // are copied back. Ids are copied explicitly, so the song ids saved in oldIds
                    // still point at the same songs afterwards.
                    SQLiteCommand sql = new SQLiteCommand(
                        "CREATE TEMPORARY TABLE Songs_backup(Id INTEGER PRIMARY KEY,Title VARCHAR(255),Pages INTEGER,StartingPage INTEGER,IsPdf INTEGER,Artist VARCHAR(255),Book VARCHAR(255),Genre VARCHAR(255),SourceType INTEGER,Key INTEGER DEFAULT 0,Difficulty INTEGER DEFAULT 0,Custom VARCHAR(255) DEFAULT '',LastPage INTEGER,LastBookmark INTEGER,ScrollSpeed INTEGER,GlobalZoom FLOAT,OrientationLock INTEGER DEFAULT 0,Password VARCHAR(255) DEFAULT '')",
                        _conn);
                    sql.ExecuteNonQuery();
                    // Difficulty, OrientationLock and Password are not copied. Every song comes out
                    // of this step with their defaults, which are 0 or an empty string.
                    sql = new SQLiteCommand(
                        "INSERT INTO Songs_backup(Id,Title,Pages,StartingPage,IsPdf,Artist,Book,Genre,SourceType,Key,Custom,LastPage,LastBookmark,ScrollSpeed,GlobalZoom) SELECT Id,Title,Pages,StartingPage,IsPdf,Artist,Book,Genre,SourceType,Key,Custom,LastPage,LastBookmark,ScrollSpeed,GlobalZoom FROM Songs",
                        _conn);
                    // The copy names Key, Custom, LastPage, LastBookmark, ScrollSpeed and
                    // GlobalZoom. If the existing Songs table lacks any of them, this statement
                    // throws and the whole version-5 step rolls back.
                    sql.ExecuteNonQuery();
                    System.Threading.Thread.Sleep(100);
                    sql = new SQLiteCommand("DROP TABLE Songs", _conn);
                    sql.ExecuteNonQuery();
                    sql = new SQLiteCommand(
                        "CREATE TABLE Songs(Id INTEGER PRIMARY KEY,Title VARCHAR(255),Pages INTEGER,StartingPage INTEGER,IsPdf INTEGER,Artist VARCHAR(255),Book VARCHAR(255),Genre VARCHAR(255),SourceType INTEGER,Key INTEGER DEFAULT 0,Difficulty INTEGER DEFAULT 0,Custom VARCHAR(255) DEFAULT '',LastPage INTEGER,LastBookmark INTEGER,ScrollSpeed INTEGER,GlobalZoom FLOAT,OrientationLock INTEGER DEFAULT 0,Password VARCHAR(255) DEFAULT '')",
                        _conn);
                    sql.ExecuteNonQuery();
                    sql = new SQLiteCommand(
                        "INSERT INTO Songs(Id,Title,Pages,StartingPage,IsPdf,Artist,Book,Genre,SourceType,Key,Custom,LastPage,LastBookmark,ScrollSpeed,GlobalZoom) SELECT Id,Title,Pages,StartingPage,IsPdf,Artist,Book,Genre,SourceType,Key,Custom,LastPage,LastBookmark,ScrollSpeed,GlobalZoom FROM Songs_backup",
                        _conn);
                    // Copying back with explicit Ids keeps every song's id, which the join tables
                    // and child tables refer to by plain integer.
                    sql.ExecuteNonQuery();
                    sql = new SQLiteCommand("DROP TABLE Songs_backup", _conn);
                    sql.ExecuteNonQuery();

                    // The audio rows from the old Songs columns are written to the new Audios
                    // table after the rebuild, each linked to the song it came from.
                    for (int i = 0; i < audioFiles.Count; i++)
                    {
                        sql = new SQLiteCommand(
                            "INSERT INTO Audios (SongId,File,Title) VALUES (@song,@file,@title)",
                            _conn);
                        sql.Parameters.AddWithValue("@song", oldIds[i]);
                        sql.Parameters.AddWithValue("@file", audioFiles[i]);
                        sql.Parameters.AddWithValue("@title", audioTitles[i]);
                        sql.ExecuteNonQuery();
                    }

                    //Upgrade video record type
                    try
                    {
                        // Runs on the rebuilt Songs table. Each matching row gets its own UPDATE
                        // while the SELECT's reader stays open, and a failing row is recorded and
                        // skipped without stopping the loop or the transaction.
                        SQLiteCommand cmd = new SQLiteCommand("SELECT Id,SourceType FROM Songs",
                            _conn);
                        SQLiteDataReader reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            try
                            {
                                int id = reader.GetInt32(0);
                                if (id < 0) continue; //built in
                                int sourceType = reader.GetInt32(1);
                                //Upgrade video record to new LocalTabMedia type
                                if (sourceType == (int)RecordType.Video)
                                {
                                    sql = new SQLiteCommand("UPDATE Songs SET SourceType = @type WHERE Id = @songId",
                                        _conn);
                                    sql.Parameters.AddWithValue("@type", (int)RecordType.LocalTabMedia);
                                    sql.Parameters.AddWithValue("@songId", id);
                                    sql.ExecuteNonQuery();
                                }
                            }
                            catch (Exception e)
                            {
                                _lastError = e.ToString();
                            }
                        }
                        reader.Close();
                    }
                    catch (Exception) { }

                    //Rebuild the genres table without the old column
                    sql = new SQLiteCommand(
                        "CREATE TEMPORARY TABLE Genres_backup(Id INTEGER PRIMARY KEY,Type VARCHAR(255))",
                        _conn);
                    sql.ExecuteNonQuery();
                    // The INSERT has no column list, so it relies on Genres_backup having exactly
                    // Id and Type in that order. Name is dropped here, so genres keep only
                    // whatever the version-2 conversion wrote into Type.
                    sql = new SQLiteCommand(
                        "INSERT INTO Genres_backup SELECT Id,Type FROM Genres",
                        _conn);
                    sql.ExecuteNonQuery();
                    sql = new SQLiteCommand(
                        "DROP TABLE Genres",
                        _conn);
                    sql.ExecuteNonQuery();
                    sql = new SQLiteCommand(
                        "CREATE TABLE Genres(Id INTEGER PRIMARY KEY,Type VARCHAR(255))",
                        _conn);
                    sql.ExecuteNonQuery();
                    sql = new SQLiteCommand(
                        "INSERT INTO Genres SELECT Id,Type FROM Genres_backup",
                        _conn);
                    sql.ExecuteNonQuery();
                    sql = new SQLiteCommand(
                        "DROP TABLE Genres_backup",
                        _conn);
                    sql.ExecuteNonQuery();

                    //Add the mode column
                    sql = new SQLiteCommand(
                        "ALTER TABLE Metronomes ADD COLUMN Mode INTEGER DEFAULT 0", _conn);
                    // Unlike the other ALTERs in the upgrade, this one has no try of its own. If
                    // Metronomes already has Mode, as tables made by CreateTables do, it throws
                    // and rolls back the whole version-5 step, including both table rebuilds and
                    // the audio move.
                    sql.ExecuteNonQuery();

                    // The commit happens only when every statement above succeeded or had its
                    // failure caught inside. After it, Songs no longer has its audio columns and
                    // Genres no longer has Name.
                    transaction.Commit();
                }
                catch (Exception) {
                    transaction.Rollback();
                    return false;
                }
            }

            // Version-6 step. It adds Difficulty, which already exists after the version-5
            // rebuild, so that ALTER's error is ignored. It then renumbers keys for the flat/sharp
            // system. The ALTER and all updates share one transaction; a failing row goes to
            // LastError without stopping the loop, and a failure of the SELECT rolls the step back
            // without returning false.
            if (oldVersion < 6)
            {
                SQLiteTransaction transaction = _conn.BeginTransaction();
                try //in case the column already exists
                {
                    SQLiteCommand cmd = new SQLiteCommand(
                        "ALTER TABLE Songs ADD COLUMN Difficulty INTEGER DEFAULT 0", _conn);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception) { }

                try
                {
                    SQLiteCommand cmd = new SQLiteCommand("SELECT Id,Key FROM Songs",
                        _conn);
                    SQLiteDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        try
                        {
                            int id = reader.GetInt32(0);
                            if (id < 0) continue; //built in
                            int key = reader.GetInt32(1);
                            //Update key to new flat/sharp system
                            if (key > 1)
                            {
                                SQLiteCommand sql = new SQLiteCommand(
                                    "UPDATE Songs SET Key = @key WHERE Id = @songId",
                                    _conn);
                                // Only keys above 1 change: 2→3, 3→5, 6→11. Keys 0 and 1 stay the
                                // same, and each old key above 1 lands on an odd number, which
                                // leaves the even values in between free.
                                sql.Parameters.AddWithValue("@key", key * 2 - 1);
                                sql.Parameters.AddWithValue("@songId", id);
                                sql.ExecuteNonQuery();
                            }
                        }
                        catch (Exception e)
                        {
                            _lastError = e.ToString();
                        }
                    }
                    reader.Close();
                    // The reader is closed before the commit, so the transaction does not end
                    // while a statement is still reading.
                    transaction.Commit();
                }
                catch (Exception)
                {
                    transaction.Rollback();
                }
            }

            // Only on the pre-35 path: the legacy Annotations table gets a DrawMode column. If the
            // table does not exist, or already has the column, the error is ignored.
            if (oldVersion < 8 && _tabletVersion < 35)
            {
                try
                {
                    SQLiteCommand cmd = new SQLiteCommand(
                        "ALTER TABLE Annotations ADD COLUMN DrawMode INTEGER", _conn);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception) { }
            }

            // On the 35-and-up path the legacy Annotations table is dropped. Annotation data then
            // lives only in AnnotationsBase and its detail tables, which CreateTables makes.
            if (oldVersion < 9 && _tabletVersion >= 35)
            {
                try //delete the annotations table, no longer needed
                {
                    SQLiteCommand cmd = new SQLiteCommand(
                        "DROP TABLE Annotations", _conn);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception) { }
            }

            // The steps for versions 10 to 14 have no tablet check, so they also run when
            // DB_VERSION is 8 and oldVersion is below 8. Each ALTER ignores its own error, so a
            // column that already exists leaves the step unchanged.
            if (oldVersion < 10)
            {
                try //annotations are zoom based
                {
                    SQLiteCommand cmd = new SQLiteCommand(
                        "ALTER TABLE AnnotationsBase ADD COLUMN Zoom FLOAT DEFAULT 0", _conn);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception) { }
                try //links are zoom based
                {
                    SQLiteCommand cmd = new SQLiteCommand(
                        "ALTER TABLE Links ADD COLUMN Zoom FLOAT DEFAULT 0", _conn);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception) { }
            }

            if (oldVersion < 11)
            {
                try //annotations can have antialiasing
                {
                    SQLiteCommand cmd = new SQLiteCommand(
                        "ALTER TABLE DrawAnnotations ADD COLUMN SmoothMode INTEGER DEFAULT 0", _conn);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception) { }
            }

            if (oldVersion < 12)
            {
                try //annotations need a version
                { 
                    SQLiteCommand cmd = new SQLiteCommand(
                        "ALTER TABLE AnnotationsBase ADD COLUMN Version INTEGER DEFAULT 0", _conn);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception) { }
                try //links need a version
                {
                    SQLiteCommand cmd = new SQLiteCommand(
                        "ALTER TABLE Links ADD COLUMN Version INTEGER DEFAULT 0", _conn);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception) { }
            }

            // Links.Version is also added in the version-12 step. This ALTER succeeds only where
            // Links still lacks the column, and otherwise fails quietly.
            if (oldVersion < 14)
            {
                try //need to add version to link
                {
                    SQLiteCommand cmd = new SQLiteCommand(
                        "ALTER TABLE Links ADD COLUMN Version INTEGER DEFAULT 0", _conn);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception) { }
                try //links need a zoom at the end
                {
                    SQLiteCommand cmd = new SQLiteCommand(
                        "ALTER TABLE Links ADD COLUMN ZoomEnd FLOAT", _conn);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception) { }
                try //copy old zoom over, since that used to be all links were
                {
                    // Overwrites ZoomEnd on every link row, so after this step each link's end
                    // zoom equals its start zoom. If Zoom is missing, the UPDATE fails and the
                    // error is ignored.
                    SQLiteCommand cmd = new SQLiteCommand(
                        "UPDATE Links SET ZoomEnd = Zoom", _conn);
                    cmd.ExecuteNonQuery();
                }
                catch (Exception) { }
            }
            // Returns true whenever the version-5 block did not fail, even when other steps caught
            // and ignored errors.
            return true;
        }

        /**
         * Create the empty tables for the new database.
         * 
         * @return If the operation completed successfully.
         */
        public bool CreateTables()
        {
            // Every table and index uses IF NOT EXISTS, so this runs on both new and existing
            // files. Existing tables keep their current columns, and only missing tables and
            // indexes are added; new columns on old tables come only from the ALTERs in
            // UpgradeDatabase. All statements share one transaction, so a failure leaves none of
            // this call's additions behind.
            SQLiteTransaction transaction = _conn.BeginTransaction();
            try
            {
                // Custom, OrientationLock and Password have no DEFAULT here, unlike the table
                // built by the version-5 rebuild. Songs created by this statement therefore get
                // those values only from what AddSongToDB binds.
                String createSql = "CREATE TABLE IF NOT EXISTS Songs(Id INTEGER PRIMARY KEY,Title VARCHAR(255),Pages INTEGER,StartingPage INTEGER,IsPdf INTEGER,"
                    + "Artist VARCHAR(255),Book VARCHAR(255),Genre VARCHAR(255),SourceType INTEGER,Key INTEGER DEFAULT 0,Difficulty INTEGER DEFAULT 0"
                    + ",Custom VARCHAR(255),LastPage INTEGER,LastBookmark INTEGER,ScrollSpeed INTEGER,GlobalZoom FLOAT"
                    + ",OrientationLock INTEGER,Password VARCHAR(255))";
                SQLiteCommand sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                // Child tables refer to songs by a plain SongId integer with an index and no
                // foreign-key constraint. Nothing in SQLite removes them together with a song, so
                // RemoveSong deletes each table's rows itself.
                createSql = "CREATE TABLE IF NOT EXISTS Metronomes(Id INTEGER PRIMARY KEY,SongId INTEGER,Tempo INTEGER,Sig1 INTEGER,Sig2 INTEGER,Subdivision INTEGER"
                    + ",SoundFX INTEGER,AccentFirst INTEGER,Volume INTEGER,Mode INTEGER)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS metronome_song_id_idx ON Metronomes(SongId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS Images(Id INTEGER PRIMARY KEY,SongId INTEGER,Image VARCHAR(255))";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS images_song_id_idx ON Images(SongId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS ZoomPerPage(Id INTEGER PRIMARY KEY,SongId INTEGER,Page INTEGER,Zoom FLOAT)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS zoom_song_id_idx ON ZoomPerPage(SongId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                // ReadBookmarks reads this table with SELECT * and fixed column positions from
                // TableDefinitions, so the column order here has to match those positions.
                createSql = "CREATE TABLE IF NOT EXISTS Bookmarks(Id INTEGER PRIMARY KEY,SongId INTEGER,Name VARCHAR(255)"
                    + ",PageNum INTEGER)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS bookmark_song_id_idx ON Bookmarks(SongId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                // Guitar and piano notes belong to a chord through ChordId, not to a song.
                // RemoveSong therefore deletes notes by chord id before it deletes the chords by
                // song id.
                createSql = "CREATE TABLE IF NOT EXISTS Chords(Id INTEGER PRIMARY KEY,Type INTEGER,SongId INTEGER,Chord INTEGER"
                    + ",Modifier INTEGER,ChordIndex INTEGER)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS chords_song_id_idx ON Chords(SongId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS GuitarNotes(Id INTEGER PRIMARY KEY,ChordId INTEGER,Fret INTEGER"
                    + ",String INTEGER)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS guitar_chord_id_idx ON GuitarNotes(ChordId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS PianoNotes(Id INTEGER PRIMARY KEY,ChordId INTEGER,Key INTEGER"
                    + ")";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS piano_chord_id_idx ON PianoNotes(ChordId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                // Many-to-many links use join tables that have their own Id: BookSongs,
                // ArtistsSongs, ArtistsBooks, GenresSongs, SetlistSong and CollectionSong. The
                // readers sort each join table by that Id, so a parent's songs come back in the
                // order they were linked.
                createSql = "CREATE TABLE IF NOT EXISTS Books(Id INTEGER PRIMARY KEY,Title VARCHAR(255))";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS BookSongs(Id INTEGER PRIMARY KEY,BookId INTEGER,SongId INTEGER)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS book_book_id_idx ON BookSongs(BookId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS book_song_id_idx ON BookSongs(SongId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS Artists(Id INTEGER PRIMARY KEY,Name VARCHAR(255))";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS ArtistsSongs(Id INTEGER PRIMARY KEY,ArtistId INTEGER,SongId INTEGER)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE TABLE IF NOT EXISTS ArtistsBooks(Id INTEGER PRIMARY KEY,ArtistId INTEGER,BookId INTEGER)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS artist_artist_id_idx ON ArtistsSongs(ArtistId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS artist_song_id_idx ON ArtistsSongs(SongId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS Genres(Id INTEGER PRIMARY KEY,Type VARCHAR(255))";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS GenresSongs(Id INTEGER PRIMARY KEY,GenreId INTEGER,SongId INTEGER)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS genre_genre_id_idx ON GenresSongs(GenreId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS genre_song_id_idx ON GenresSongs(SongId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS CustomGenres(Id INTEGER PRIMARY KEY,Name VARCHAR(255))";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                // Recent names its song column Song, not SongId. Its Id order is the recency
                // order, because AddRecentObjectToDB trims the smallest Id first and
                // PutRecentObjectAtEnd re-inserts to get a larger one.
                createSql = "CREATE TABLE IF NOT EXISTS Recent(Id INTEGER PRIMARY KEY,Song INTEGER)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS Setlists(Id INTEGER PRIMARY KEY,Name VARCHAR(255))";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS SetlistSong(Id INTEGER PRIMARY KEY,SetlistId INTEGER,SongId INTEGER)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS setlist_setlist_id_idx ON SetlistSong(SetlistId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS setlist_song_id_idx ON SetlistSong(SongId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS Collections(Id INTEGER PRIMARY KEY,Name VARCHAR(255))";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS CollectionSong(Id INTEGER PRIMARY KEY,CollectionId INTEGER,SongId INTEGER)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS col_col_id_idx ON CollectionSong(CollectionId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS col_song_id_idx ON CollectionSong(SongId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS Audios(Id INTEGER PRIMARY KEY,SongId INTEGER,Title VARCHAR(255),File VARCHAR(255))";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS audio_song_id_idx ON Audios(SongId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS ExtraData(Id INTEGER PRIMARY KEY,SongId INTEGER,Notes VARCHAR(1024),"
                    + "Tag VARCHAR(255))";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                // Zoom, Version and ZoomEnd come last, in the same order the upgrade steps for
                // versions 10, 12 and 14 append them. That keeps the SELECT * positions in
                // ReadLinks the same for new and upgraded files.
                createSql = "CREATE TABLE IF NOT EXISTS Links(Id INTEGER PRIMARY KEY,SongId INTEGER,StartPointX FLOAT,StartPointY FLOAT"
                    + ",EndPointX FLOAT,EndPointY FLOAT,StartPage INTEGER,EndPage INTEGER,Zoom FLOAT,Version INTEGER,ZoomEnd FLOAT)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS links_song_id_idx ON Links(SongId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                // AnnotationsBase holds one row per annotation with its song, page and group
                // number. DrawAnnotations, StampAnnotations and TextAnnotations point back to it
                // through BaseId, and AnnotationPath through AnnotationId, which holds the same
                // base row id.
                createSql = "CREATE TABLE IF NOT EXISTS AnnotationsBase(Id INTEGER PRIMARY KEY,SongId INTEGER,Page INTEGER,"
                    + "Type INTEGER,GroupNum INTEGER,Alpha INTEGER,Zoom FLOAT,Version INTEGER)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS ann_song_id_idx ON AnnotationsBase(SongId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS DrawAnnotations(Id INTEGER PRIMARY KEY,BaseId INTEGER,LineColor INTEGER,"
                    + "FillColor INTEGER,LineWidth INTEGER,DrawMode INTEGER,PenMode INTEGER,SmoothMode INTEGER)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS draw_ann_id_idx ON DrawAnnotations(BaseId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS StampAnnotations(Id INTEGER PRIMARY KEY,BaseId INTEGER,"
                    + "StampIndex INTEGER,CustomSymbol VARCHAR(255),StampSize INTEGER)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS stamp_ann_id_idx ON StampAnnotations(BaseId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS TextAnnotations(Id INTEGER PRIMARY KEY,BaseId INTEGER,"
                    + "TextColor INTEGER,Text VARCHAR(255),FontFamily INTEGER,FontSize INTEGER,FontStyle INTEGER"
                    + ",FillColor INTEGER,BorderColor INTEGER,TextAlign INTEGER,HasBorder INTEGER,BorderWidth INTEGER,AutoSize INTEGER)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS stamp_ann_id_idx ON TextAnnotations(BaseId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS AnnotationPath(Id INTEGER PRIMARY KEY,AnnotationId INTEGER"
                    + ",PointX FLOAT,PointY FLOAT)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();
                createSql = "CREATE INDEX IF NOT EXISTS ann_ann_id_idx ON AnnotationPath(AnnotationId)";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                createSql = "CREATE TABLE IF NOT EXISTS ExtraBitmaps(Id INTEGER PRIMARY KEY,Path VARCHAR(255))";
                sql = new SQLiteCommand(createSql, _conn);
                sql.ExecuteNonQuery();

                // The commit happens only after every statement has succeeded.
                transaction.Commit();
            }
            catch (Exception e)
            {
                // The error text is kept and the whole transaction is rolled back, so a false
                // result leaves the schema as it was before the call and LastError gives the
                // reason.
                _lastError = e.ToString();
                transaction.Rollback();
                return false;
            }
            return true;
        }

        /**
         * Attempt to write the old Annotations table to the database
         * used by tablets older than version 35.
         */
        private void AttemptRepair()
        {
            // Group is quoted because GROUP is an SQL keyword. IF NOT EXISTS leaves an existing
            // table untouched, so this only restores a missing table and never adds missing
            // columns. There is no try here; an error goes up to OpenOrCreateDatabase, which
            // records it and returns false.
            String createSql = "CREATE TABLE IF NOT EXISTS Annotations(Id INTEGER PRIMARY KEY,SongId INTEGER,Page INTEGER,Type INTEGER"
                + ",Color INTEGER,StampIndex INTEGER,MarkerWidth INTEGER,FontFamily INTEGER,FontSize INTEGER,FontStyle INTEGER,Text TEXT"
                + ",CustomSymbol VARCHAR(255),DrawMode INTEGER,\"Group\" INTEGER)";

            SQLiteCommand sql = new SQLiteCommand(createSql, _conn);
            sql.ExecuteNonQuery();
        }

        /**
         * Close the database.
         */
        public void CloseDatabase()
        {
            // Setting _conn to null makes a second CloseDatabase call, and any later FlushChanges
            // call, do nothing.
            if (_conn != null)
            {
                _conn.Close();
                _conn = null;
            }
        }

        /**
         * Close and reopen the DB so all changes are properly written
         */
        public void FlushChanges()
        {
            // Called after every successful SendSQLCommand and AddRecentObjectToDB. Reopening uses
            // the connection string from the first open, so the same file comes back; it does
            // nothing when no database is open.
            if (_conn != null)
            {
                _conn.Close();
                _conn.Open();
            }
        }

        /**
         * Move an existing Recent object to the end of the DB
         * 
         * @param recent The object to move.
         * @return If the operation completed successfully.
         */
        public bool PutRecentObjectAtEnd(Recent recent)
        {
            try
            {
                // Deleting the row and inserting it again gives the entry a new, larger Id, which
                // moves it to the end of the recency order; AddRecentObjectToDB writes that new Id
                // into recent.Id. The id is bound as a string, and SQLite converts it to an
                // integer before comparing because the column is declared INTEGER.
                SQLiteCommand cmd = new SQLiteCommand("DELETE FROM Recent WHERE Id = @recentId",
                    _conn);
                cmd.Parameters.AddWithValue("@recentId", recent.Id.ToString());
                cmd.ExecuteNonQuery();
            }
            catch (Exception e) {
                _lastError = e.ToString();
                return false;
            }
            // The flag set by AddRecentObjectToDB stays local and is not reported to this method's
            // caller. If the insert fails, the old row stays deleted and the method returns false.
            bool firstValueDeleted = false;
            return AddRecentObjectToDB(recent, ref firstValueDeleted);
        }

        /**
         * Add a Recent object to the database, removing any old ones if there are more than 50.
         * 
         * @param recent The recent object to add.
         * @param firstValueDeleted Boolean to indicate we removed an old Recent entry.
         * @return If the operation completed successfully.
         */
        public bool AddRecentObjectToDB(Recent recent, ref bool firstValueDeleted)
        {
            try
            {
                // Keeps the table at 50 rows: with 50 already present, the row with the smallest
                // Id is deleted before the new row goes in, leaving 50. Only one row is removed
                // per call, so a table already holding 60 stays at 60.
                SQLiteCommand cmd = new SQLiteCommand("SELECT Count(*) FROM Recent",
                    _conn);
                SQLiteDataReader reader = cmd.ExecuteReader();
                reader.Read();
                if (int.Parse(reader.GetValue(0).ToString()) >= 50)
                {
                    // The DELETE runs while the count reader is still open. Both are on the same
                    // connection, and the count has already been read.
                    cmd = new SQLiteCommand("DELETE FROM Recent WHERE Id = (SELECT min(Id) FROM Recent)",
                        _conn);
                    cmd.ExecuteNonQuery();
                    // This only ever sets the flag to true. The caller supplies its starting
                    // value, which ref requires to be assigned.
                    firstValueDeleted = true;
                }
                reader.Close();
                cmd = new SQLiteCommand("INSERT INTO Recent (Song) VALUES (@recent)", _conn);
                cmd.Parameters.AddWithValue("@recent", recent.Song.Id.ToString());
                cmd.ExecuteNonQuery();
                // max(Id) is taken as the new row's id. This matches the inserted row because
                // INTEGER PRIMARY KEY values are assigned above the current maximum when no id is
                // given, and nothing else inserts on this connection between the two statements.
                cmd = new SQLiteCommand("SELECT max(Id) FROM Recent", _conn);
                SQLiteDataReader cmdReader = cmd.ExecuteReader();
                cmdReader.Read();
                recent.Id = int.Parse(cmdReader.GetValue(0).ToString());
                cmdReader.Close();
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
                return false;
            }
            // Changes are flushed only on success. A failed call returns before FlushChanges,
            // leaving any partial change on the open connection.
            FlushChanges();
            return true;
        }

        /**
         * Send the given command to the database, using the given keywords. The values array must have 
         * the same number of elements as the keyword array.
         * 
         * @param command The command to send (i.e. UPDATE or INSERT query).
         * @param keywords The database keywords, in order.
         * @param values The values to enter into the database.
         * @return If the operation completed successfully.
         */
        public bool SendSQLCommand(String command, String[] keywords, params Object[] values)
        {
            // Keyword i is bound to value i. Example: SendSQLCommand("UPDATE Songs SET Title = @t
            // WHERE Id = @id", new[] {"@t", "@id"}, "Intro", 5) sets song 5's title. Lists of
            // different lengths return false without touching LastError, and a null keywords or
            // values array throws here, before the try.
            if (keywords.Length != values.Length)
                return false;
            try
            {
                SQLiteCommand sql = new SQLiteCommand(command, _conn);
                for (int i = 0; i < keywords.Length; i++)
                {
                    sql.Parameters.AddWithValue(keywords[i], values[i]);
                }
                sql.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
                return false;
            }
            // Only ExecuteNonQuery runs, so a SELECT passed as the command returns no rows to the
            // caller; the flush afterwards reopens the connection.
            FlushChanges();
            return true;
        }

        /**
         * Add a song object to the database.
         * 
         * @param title Song Title
         * @param book Song Book
         * @param artist Song Artist
         * @param pages Number of pages in song
         * @param startingPage First page of sheet music in song
         * @param isPdf If the source is a pdf or not
         * @param images List of images contained in song
         * @param genre Song genre
         * @param sourceType The source type
         * @param audioTitles List of song audio titles.
         * @param audioFiles List of song audio files in song.
         * @param zooms List of song zoom values for each page in the song.
         * @param key Song key
         * @param difficulty Song difficulty
         * @param custom Song Custom
         * @param storageLocation How the file is stored (External = 0, SD = 1, Removable = 2)
         * @param SDPath The SD path if necessary.
         * @param removablePath The removable path if necessary.
         * @param password The password if we have one
         * @param bookObj Output for the created book if needed
         * @param artistObj Output for the created artist if needed
         * @param genreObj Output for the created genre if needed
         * @return If the operation completed successfully.
         */
        protected Song AddSongToDB(String title, String book, String artist, int pages, int startingPage, bool isPdf, List<String> images, String genre, 
            int sourceType, List<String> audioTitles, List<String> audioFiles, List<float> zooms, 
            int key, int difficulty, String custom, int storageLocation, String SDPath, String removablePath, String password,
            bool createSubDir, out Book bookObj, out Artist artistObj, out Genre genreObj, bool isCopy)
        {
            // The out values start as null, so every early return, including the catch, gives null
            // for the records not yet made. Steps: insert the Songs row and read its id, rename
            // and store the images, store zooms and audio pairs, build the Song, then attach it to
            // an existing or new Book, Artist and Genre. That order matters because a new artist
            // is linked to the book found or made just before.
            bookObj = null;
            artistObj = null;
            genreObj = null;
            try
            {
                // LastBookmark, LastPage, ScrollSpeed and OrientationLock start at 0 and
                // GlobalZoom at 100. These match the DEFAULT values the upgrade steps gave
                // existing rows.
                SQLiteCommand cmd = new SQLiteCommand("INSERT INTO Songs (Title,Pages,StartingPage,IsPdf,Artist,Book,Genre,SourceType"
                    + ",Key,Difficulty,Custom,LastBookmark,LastPage,ScrollSpeed,GlobalZoom,OrientationLock,Password) VALUES (@title,@pages,@startingPage,"
                    + "@isPdf,@artist,@book,@genre,@source,@key,@difficulty,@custom,@lastBookmark,@lastPage,@scrollSpeed,@lastGlobal,@orientation,@password)", _conn);
                cmd.Parameters.AddWithValue("@title", title);
                cmd.Parameters.AddWithValue("@pages", pages);
                cmd.Parameters.AddWithValue("@startingPage", startingPage);
                cmd.Parameters.AddWithValue("@isPdf", isPdf ? 1 : 0);
                cmd.Parameters.AddWithValue("@artist", artist);
                cmd.Parameters.AddWithValue("@book", book);
                cmd.Parameters.AddWithValue("@genre", genre);
                // sourceType is bound as text. Because the column is declared INTEGER, SQLite
                // stores a numeric string such as "3" as the number 3.
                cmd.Parameters.AddWithValue("@source", sourceType.ToString());
                cmd.Parameters.AddWithValue("@key", key);
                cmd.Parameters.AddWithValue("@difficulty", difficulty);
                cmd.Parameters.AddWithValue("@custom", custom);
                cmd.Parameters.AddWithValue("@lastBookmark", 0);
                cmd.Parameters.AddWithValue("@lastPage", 0);
                cmd.Parameters.AddWithValue("@scrollSpeed", 0);
                cmd.Parameters.AddWithValue("@lastGlobal", 100);
                cmd.Parameters.AddWithValue("@orientation", 0);
                cmd.Parameters.AddWithValue("@password", password);
                cmd.ExecuteNonQuery();
                // Like the recent list, this takes max(Id) as the id of the row just inserted. It
                // relies on no other insert into Songs running between the two statements.
                cmd = new SQLiteCommand("SELECT max(Id) FROM Songs", _conn);
                SQLiteDataReader reader = cmd.ExecuteReader();
                reader.Read();
                int songId = int.Parse(reader.GetValue(0).ToString());
                reader.Close();
                String extDirName = null;
                // With song id 12 the suffix is "_12". Tying image names to the song id keeps two
                // songs that use the same source file name from sharing one stored name.
                String nameSuffix = "_" + songId;

                //Rename the image files unless they are copies that already exist
                if (!isCopy)
                {
                    // The list passed in is rewritten in place, so the caller's images list and
                    // the Song built below both hold the new names. Only the file name and
                    // extension are kept, and any directory in the original path is dropped.
                    // Example with song id 12 and "x/scan.png": device storage gives
                    // "scan_12.png", and SD storage with SDPath "/sd" and createSubDir gives
                    // "/sd/<prepared title>/scan_12.png".
                    for (int i = 0; i < images.Count; i++)
                    {
                        // The subfolder name is worked out once, from the title, and only when
                        // storageLocation is above 0. With device storage, or with SD storage and
                        // an empty SDPath, the device branch is used and createSubDir has no
                        // effect.
                        if (createSubDir && extDirName == null && storageLocation > 0)
                            extDirName = Utility.FileUtils.PrepareFilename(title);

                        String ext = Path.GetExtension(images[i]);
                        String name = Path.GetFileNameWithoutExtension(images[i]);
                        if (storageLocation == 1 && SDPath != null && SDPath.Length > 0) //SD card
                        {
                            images[i] = SDPath + "/" + (createSubDir ? extDirName + "/" : "") + name + nameSuffix + ext;
                        }
                        else if (storageLocation == 2) //Removable storage
                        {
                            // removablePath is the method's own copy of the argument, so the added
                            // slash lasts for the remaining images but is not seen by the caller.
                            // Example: "/mnt/usb" plus "scan.png" with id 12 gives
                            // "/mnt/usb/scan_12.png".
                            if (!removablePath.EndsWith("/")) removablePath += "/";
                            images[i] = removablePath + (createSubDir ? extDirName + "/" : "") + name + nameSuffix + ext;
                        }
                        else //Device storage
                        {
                            // Device storage keeps only the bare renamed file name, with no
                            // folder.
                            images[i] = name + nameSuffix + ext;
                        }
                    }
                }

                // Copies (isCopy true) skip the renaming and are recorded with the paths exactly
                // as given.
                foreach (String image in images)
                {
                    cmd = new SQLiteCommand("INSERT INTO Images (SongId,Image) VALUES (@song,@image)",
                        _conn);
                    cmd.Parameters.AddWithValue("@song", songId);
                    cmd.Parameters.AddWithValue("@image", image);
                    cmd.ExecuteNonQuery();
                }
                // Zoom rows are numbered from page 0 in list order. ReadSongs sorts by Page to
                // rebuild the same list.
                int page = 0;
                foreach (float zoom in zooms)
                {
                    cmd = new SQLiteCommand("INSERT INTO ZoomPerPage (SongId,Page,Zoom) VALUES (@song,@page,@zoom)",
                        _conn);
                    cmd.Parameters.AddWithValue("@song", songId);
                    cmd.Parameters.AddWithValue("@page", page);
                    cmd.Parameters.AddWithValue("@zoom", zoom);
                    cmd.ExecuteNonQuery();
                    page++;
                }
                // Audio rows are written as pairs up to the shorter list. For example, three files
                // and two titles store two rows, although the Song built next still receives both
                // full lists.
                for (int i = 0; i < audioFiles.Count && i < audioTitles.Count; i++)
                {
                    cmd = new SQLiteCommand("INSERT INTO Audios (SongId,File,Title) VALUES (@song,@file,@title)",
                        _conn);
                    cmd.Parameters.AddWithValue("@song", songId);
                    cmd.Parameters.AddWithValue("@file", audioFiles[i]);
                    cmd.Parameters.AddWithValue("@title", audioTitles[i]);
                    cmd.ExecuteNonQuery();
                }
                Song song = new Song(songId, title, book, artist, pages, startingPage, isPdf, images, 
                    genre, sourceType, audioTitles, audioFiles, zooms, key, difficulty, custom, password);

                // With CreateDictionaries off, FindBook returns null, so every song gets its own
                // new Books row instead of joining one with the same title. The same holds for
                // artists and genres below.
                bookObj = FindBook(book);
                if (bookObj != null)
                {
                    bookObj.Songs.Add(song);
                    cmd = new SQLiteCommand("INSERT INTO BookSongs (BookId,SongId) VALUES (@bookId,@songId)",
                        _conn);
                    cmd.Parameters.AddWithValue("@bookId", bookObj.Id);
                    cmd.Parameters.AddWithValue("@songId", songId);
                    cmd.ExecuteNonQuery();
                }
                else { //new book
                    bookObj = AddNewBook(book, song);
                }
                artistObj = FindArtist(artist);
                if (artistObj != null)
                {
                    // The artist-book link is written only when the in-memory list lacks this
                    // book, so each artist and book pair gets one ArtistsBooks row.
                    if (!artistObj.Books.Contains(bookObj))
                    {
                        artistObj.Books.Add(bookObj);
                        cmd = new SQLiteCommand("INSERT INTO ArtistsBooks (ArtistId,BookId) VALUES (@artistId,@bookId)",
                            _conn);
                        cmd.Parameters.AddWithValue("@artistId", artistObj.Id);
                        cmd.Parameters.AddWithValue("@bookId", bookObj.Id);
                        cmd.ExecuteNonQuery();
                    }
                    // Every song of an existing artist gets its own ArtistsSongs row, even when
                    // the book link above already existed.
                    artistObj.Songs.Add(song);
                    cmd = new SQLiteCommand("INSERT INTO ArtistsSongs (ArtistId,SongId) VALUES (@artistId,@songId)",
                        _conn);
                    cmd.Parameters.AddWithValue("@artistId", artistObj.Id);
                    cmd.Parameters.AddWithValue("@songId", songId);
                    cmd.ExecuteNonQuery();
                }
                else
                { //new artist + book
                    // AddNewArtist links the new artist to bookObj. If the book step failed and
                    // bookObj is null, dereferencing it throws inside AddNewArtist, which then
                    // returns null and leads to the removal below.
                    artistObj = AddNewArtist(artist, bookObj, song);
                }
                // Genres are matched by their stored Type text. A new genre is created through
                // AddNewGenre, which also adds it to the lookup when dictionaries are on.
                genreObj = FindGenre(genre);
                if (genreObj != null)
                {
                    genreObj.Songs.Add(song);
                    cmd = new SQLiteCommand("INSERT INTO GenresSongs (GenreId,SongId) VALUES (@genreId,@songId)",
                        _conn);
                    cmd.Parameters.AddWithValue("@genreId", genreObj.Id);
                    cmd.Parameters.AddWithValue("@songId", songId);
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    genreObj = AddNewGenre(genre, song);
                }
                // A song whose artist, book or genre record could not be made is removed again, so
                // no partial record stays behind. Any error during removal is ignored, and null is
                // returned.
                if (artistObj == null || bookObj == null || genreObj == null)
                {//Incomplete record, so we must delete it
                    try { RemoveSong(song); }catch(Exception){}
                    return null;
                }

                //Create the annotation table
                for (int i = 0; i < song.Pages; i++)
                {
                    // Adds one empty group list per page, so song.Annotations[p] belongs to page
                    // p; a song with 0 pages gets none.
                    song.Annotations.Add(new AnnotationGroupList());
                }

                return song;
            }
            catch (Exception e)
            {
                // A failure after the Songs insert leaves the rows already written in place. Only
                // the missing-record case above removes the song again.
                _lastError = e.ToString();
            }
            return null;
        }

        /**
         * Add a new book record to the database
         * @param title Title of Book
         * @param song Song to add
         * @return Book object if success, null if failure
         */
        protected Book AddNewBook(String title, Song song)
        {
            try
            {
                // Inserts the book, reads its id with max(Id), links the song through BookSongs,
                // and adds the book to the title lookup when dictionaries are on. On failure it
                // returns null with LastError set, and a Books row written before the failure
                // stays.
                SQLiteCommand cmd = new SQLiteCommand("INSERT INTO Books (Title) VALUES (@title)",
                    _conn);
                cmd.Parameters.AddWithValue("@title", title);
                cmd.ExecuteNonQuery();
                cmd = new SQLiteCommand("SELECT max(Id) FROM Books", _conn);
                SQLiteDataReader reader = cmd.ExecuteReader();
                reader.Read();
                int dbId = int.Parse(reader.GetValue(0).ToString());
                reader.Close();
                cmd = new SQLiteCommand("INSERT INTO BookSongs (BookId,SongId) VALUES (@bookId,@songId)",
                    _conn);
                cmd.Parameters.AddWithValue("@bookId", dbId);
                cmd.Parameters.AddWithValue("@songId", song.Id);
                cmd.ExecuteNonQuery();
                Book book = new Book(dbId, title, song);
                // With dictionaries on, later songs with the same title find this book through
                // FindBook instead of creating another one.
                if (_createDictionaries) _bookLookup[title] = book;
                return book;
            }
            catch(Exception e)
            {
                _lastError = e.ToString();
            }
            return null;
        }

        /**
         * Add a new artist record to the database
         * @param artist The artist name
         * @param bookObj The Book object for this artist
         * @param song The song object to add
         * @return Artist if success, null if failure
         */
        protected virtual Artist AddNewArtist(String artist, Book bookObj, Song song)
        {
            try
            {
                // Virtual, so a derived class can change how artists are made; AddSongToDB calls
                // it through this slot. The first song gets both its ArtistsBooks and its
                // ArtistsSongs link here. A null bookObj throws after the Artists row is written,
                // which leaves that row behind while null is returned.
                SQLiteCommand cmd = new SQLiteCommand("INSERT INTO Artists (Name) VALUES (@name)",
                    _conn);
                cmd.Parameters.AddWithValue("@name", artist);
                cmd.ExecuteNonQuery();
                cmd = new SQLiteCommand("SELECT max(Id) FROM Artists", _conn);
                SQLiteDataReader reader = cmd.ExecuteReader();
                reader.Read();
                int dbId = int.Parse(reader.GetValue(0).ToString());
                reader.Close();
                cmd = new SQLiteCommand("INSERT INTO ArtistsBooks (ArtistId,BookId) VALUES (@artistId,@bookId)",
                    _conn);
                cmd.Parameters.AddWithValue("@artistId", dbId);
                cmd.Parameters.AddWithValue("@bookId", bookObj.Id);
                cmd.ExecuteNonQuery();
                cmd = new SQLiteCommand("INSERT INTO ArtistsSongs (ArtistId,SongId) VALUES (@artistId,@songId)",
                    _conn);
                cmd.Parameters.AddWithValue("@artistId", dbId);
                cmd.Parameters.AddWithValue("@songId", song.Id);
                cmd.ExecuteNonQuery();
                Artist newArtist = new Artist(dbId, artist, bookObj, song);
                // Adding the artist to the lookup lets FindArtist return it, so later songs by the
                // same name link to this record.
                if (_createDictionaries) _artistLookup[artist] = newArtist;
                return newArtist;
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
            }
            return null;
        }

        /**
         * Add a new genre record to the database
         * @param genre The genre
         * @param song The song object to add
         * @return Genre if success, null if failure
         */
        protected Genre AddNewGenre(String genre, Song song)
        {
            try
            {
                // Genres stores the genre name in its Type column. Like the book and artist
                // versions, it reads the new id with max(Id), writes one GenresSongs link and
                // updates the lookup when dictionaries are on.
                SQLiteCommand cmd = new SQLiteCommand("INSERT INTO Genres (Type) VALUES (@genre)",
                    _conn);
                cmd.Parameters.AddWithValue("@genre", genre);
                cmd.ExecuteNonQuery();
                cmd = new SQLiteCommand("SELECT max(Id) FROM Genres", _conn);
                SQLiteDataReader reader = cmd.ExecuteReader();
                reader.Read();
                int dbId = int.Parse(reader.GetValue(0).ToString());
                reader.Close();
                cmd = new SQLiteCommand("INSERT INTO GenresSongs (GenreId,SongId) VALUES (@genreId,@songId)",
                    _conn);
                cmd.Parameters.AddWithValue("@genreId", dbId);
                cmd.Parameters.AddWithValue("@songId", song.Id);
                cmd.ExecuteNonQuery();
                Genre newGenre = new Genre(dbId, genre, song);
                if (_createDictionaries) _genreLookup[genre] = newGenre;
                return newGenre;
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
            }
            return null;
        }

        /**
         * Read songs from the database.
         * 
         * @param songs The list of song objects to fill.
         * @param songMapping The dictionary lookup for song objects.
         * @param linkMapping The dictionary lookup for link objects.
         * @param annotationMapping The dictionary lookup for annotation objects.
         * @return If the operation completed successfully.
         */
        protected bool ReadSongs(List<Song> songs, Dictionary<int, Song> songMapping,
            Dictionary<int, Link> linkMapping, Dictionary<int, Annotation> annotationMapping)
        {
            SQLiteDataReader reader = null;
            SQLiteCommand cmd;
            try
            {
                // Songs come back sorted by title. For each one, its images (by Id), zooms (by
                // Page) and audio title/file pairs (by Id) are loaded with separate queries while
                // the outer reader stays open, and then its bookmarks, links and annotations are
                // read.
                cmd = new SQLiteCommand(
                    "SELECT Id,Title,Book,Artist,Pages,StartingPage,IsPdf,Genre,SourceType,Key,Difficulty,Custom,Password FROM Songs ORDER BY Title",
                    _conn);
                reader = cmd.ExecuteReader();
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
                return false;
            }
            while (reader.Read())
            {
                try
                {
                    int id = reader.GetInt32(0);
                    List<string> images = new List<String>();
                    // The same command and reader variables are reused for the three child
                    // queries. Each reader is closed before the next query starts.
                    cmd = new SQLiteCommand("SELECT Image FROM Images WHERE SongId = @songId ORDER BY Id",
                        _conn);
                    cmd.Parameters.AddWithValue("@songId", id);
                    SQLiteDataReader imageReader = cmd.ExecuteReader();
                    while (imageReader.Read())
                    {
                        images.Add(imageReader.GetString(0));
                    }
                    imageReader.Close();
                    List<float> zooms = new List<float>();
                    cmd = new SQLiteCommand("SELECT Zoom FROM ZoomPerPage WHERE SongId = @songId ORDER BY Page",
                        _conn);
                    cmd.Parameters.AddWithValue("@songId", id);
                    imageReader = cmd.ExecuteReader();
                    while (imageReader.Read())
                    {
                        zooms.Add(imageReader.GetFloat(0));
                    }
                    imageReader.Close();
                    List<string> titles = new List<String>();
                    List<string> files = new List<String>();
                    cmd = new SQLiteCommand("SELECT Title,File FROM Audios WHERE SongId = @songId ORDER BY Id",
                        _conn);
                    cmd.Parameters.AddWithValue("@songId", id);
                    imageReader = cmd.ExecuteReader();
                    while (imageReader.Read())
                    {
                        titles.Add(imageReader.GetString(0));
                        files.Add(imageReader.GetString(1));
                    }
                    imageReader.Close();
                    // Positions follow the SELECT list: 1 Title, 2 Book, 3 Artist, 4 Pages, 5
                    // StartingPage, 6 IsPdf, 7 Genre, 8 SourceType, 9 Key, 10 Difficulty, 11
                    // Custom, 12 Password. IsPdf is true only for the stored value 1. A null in
                    // any text column throws in GetString, which drops that song and records the
                    // error.
                    Song song = new Song(id, reader.GetString(1), reader.GetString(2), reader.GetString(3),
                        reader.GetInt32(4),
                        reader.GetInt32(5), reader.GetInt32(6) == 1, images, reader.GetString(7), reader.GetInt32(8),
                        titles, files, zooms, reader.GetInt32(9), reader.GetInt32(10), reader.GetString(11), reader.GetString(12));
                    songs.Add(song);
                    // songMapping is filled here so that the book, artist, genre, recent, setlist
                    // and collection readers can turn stored song ids into these objects.
                    songMapping[song.Id] = song;
                    // The return values of the three detail readers are ignored, so a song whose
                    // bookmarks, links or annotations fail to load is still kept.
                    ReadBookmarks(song.Id, song);
                    ReadLinks(song.Id, song);
                    ReadAnnotations(song.Id, song);
                }
                catch (Exception e) {
                    _lastError = e.ToString();
                }
            }
            reader.Close();
            return true;
        }

        /**
         * Read Bookmarks for a given song.
         * 
         * @param songId The Song Id.
         * @param song The song object.
         * @return If the operation completed successfully.
         */
        protected bool ReadBookmarks(int songId, Song song)
        {
            Bookmark bookmark = null;
            SQLiteDataReader reader = null;
            try
            {
                // SELECT * with TableDefinitions positions means the index constants must match
                // the Bookmarks column order. Bookmarks are added to song.Bookmarks in page order.
                SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM Bookmarks WHERE SongId = @songId ORDER BY PageNum",
                    _conn);
                cmd.Parameters.AddWithValue("@songId", songId);
                reader = cmd.ExecuteReader();

            }
            catch (Exception e)
            {
                _lastError = e.ToString();
                return false;
            }
            while (reader.Read())
            {
                try
                {
                    bookmark = new Bookmark(reader.GetInt32(TableDefinitions.BOOKMARK_ID_INDEX),
                        reader.GetString(TableDefinitions.BOOKMARK_NAME_INDEX),
                        reader.GetInt32(TableDefinitions.BOOKMARK_PAGENUM_INDEX), song);
                    song.Bookmarks.Add(bookmark);
                }
                catch (Exception e)
                {
                    _lastError = e.ToString();
                }
            }
            reader.Close();
            return true;
        }

        /**
         * Read Links for a given song.
         * 
         * @param songId The Song Id.
         * @param song The song object.
         * @return If the operation completed successfully.
         */
        protected bool ReadLinks(int songId, Song song)
        {
            Link link = null;
            SQLiteDataReader reader = null;
            try
            {
                // Each link takes its start and end points, start and end pages, start and end
                // zoom, and version from fixed column positions. A row with a null value in one of
                // these, such as ZoomEnd, throws in GetFloat or GetInt32 and is skipped.
                SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM Links WHERE SongId = @songId ORDER BY Id",
                    _conn);
                cmd.Parameters.AddWithValue("@songId", songId);
                reader = cmd.ExecuteReader();

            }
            catch (Exception e)
            {
                _lastError = e.ToString();
                return false;
            }
            while (reader.Read())
            {
                try
                {
                    // The start zoom comes from the Zoom column and the end zoom from ZoomEnd; the
                    // version-14 upgrade makes the two equal for links that existed before that
                    // step.
                    link = new Link(reader.GetInt32(TableDefinitions.LINKS_ID_INDEX),
                        reader.GetFloat(TableDefinitions.LINKS_START_POINTX_INDEX),
                        reader.GetFloat(TableDefinitions.LINKS_START_POINTY_INDEX),
                        reader.GetFloat(TableDefinitions.LINKS_END_POINTX_INDEX),
                        reader.GetFloat(TableDefinitions.LINKS_END_POINTY_INDEX),
                        reader.GetInt32(TableDefinitions.LINKS_START_PAGE_INDEX),
                        reader.GetInt32(TableDefinitions.LINKS_END_PAGE_INDEX),
                        reader.GetFloat(TableDefinitions.LINKS_ZOOM_START_INDEX),
                        reader.GetFloat(TableDefinitions.LINKS_ZOOM_END_INDEX), song,
                        reader.GetInt32(TableDefinitions.LINKS_VERSION_INDEX));
                    song.Links.Add(link);
                }
                catch (Exception e)
                {
                    _lastError = e.ToString();
                }
            }
            reader.Close();
            return true;
        }

        /**
         * Read annotations for a given song.
         * 
         * @param songId The Song Id.
         * @param song The song object.
         * @return If the operation completed successfully.
         */
        protected bool ReadAnnotations(int songId, Song song)
        {
            SQLiteDataReader reader = null;
            try
            {
                // Rows are sorted by page, and the loop below depends on that order to fill one
                // group list per page.
                SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM AnnotationsBase WHERE SongId = @songId ORDER BY Page",
                    _conn);
                cmd.Parameters.AddWithValue("@songId", songId);
                reader = cmd.ExecuteReader();
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
                return false;
            }
            // listPage is the page whose group list is being filled. When a row's page is ahead of
            // it, the current list and one empty list for each skipped page are appended first.
            // Example with rows on pages 0, 0 and 2 and song.Pages 4: lists for pages 0 and 1 are
            // appended when the page-2 row arrives, page 2's list after the loop, and page 3's by
            // the padding loop, giving four lists.
            int page = 0, listPage = 0;
            List<AnnotationGroupList> bigList = song.Annotations;
            AnnotationGroupList groupList = new AnnotationGroupList();
            while (reader.Read())
            {
                try
                {
                    page = reader.GetInt32(TableDefinitions.ANNOTATIONS_PAGE_NUM_INDEX);
                    while(listPage < page)
                    {
                        bigList.Add(groupList);
                        groupList = new AnnotationGroupList();
                        listPage++;
                    }
                    int id = reader.GetInt32(TableDefinitions.ANNOTATIONS_ID_INDEX);
                    int groupNum = reader.GetInt32(TableDefinitions.ANNOTATIONS_GROUP_INDEX);
                    // Only the row id goes into each Annotation, and the stored group number
                    // decides which group of this page's list it joins.
                    groupList.addAnnotation(groupNum, new Annotation(id));
                }
                catch (Exception e)
                {
                    _lastError = e.ToString();
                }
            }
            reader.Close();
            // The last list is added even when there are no rows. A song without annotations
            // therefore gets one list plus one per remaining page: Pages 3 gives three lists,
            // Pages 0 gives one. The lists are added after whatever song.Annotations already
            // holds.
            bigList.Add(groupList); //Last group of annotations
            while(listPage < song.Pages-1) //Non-annotated extra pages
            {
                listPage++;
                groupList = new AnnotationGroupList(); //Empty list
                bigList.Add(groupList);
            }
            return true;
        }

        /**
         * Read Books from the database.
         * 
         * @param books The list of book objects to fill.
         * @param bookMapping The dictionary lookup for book objects.
         * @param songMapping The dictionary lookup for song objects.
         * @return If the operation completed successfully.
         */
        protected bool ReadBooks(List<Book> books, Dictionary<int, Book> bookMapping, Dictionary<int, Song> songMapping)
        {
            // Recreating the lookup drops entries from any earlier load. Books are sorted by
            // title, so when two books share a title, the later one in that order ends up in the
            // lookup.
            if(_createDictionaries)
                _bookLookup = new Dictionary<string, Book>();
            SQLiteDataReader reader = null;
            SQLiteCommand cmd;
            try
            {
                cmd = new SQLiteCommand("SELECT * FROM Books ORDER BY Title",
                    _conn);
                reader = cmd.ExecuteReader();
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
                return false;
            }
            while (reader.Read())
            {
                try
                {
                    // Song ids come in BookSongs Id order and are resolved through songMapping, so
                    // ReadSongs must have filled it before this runs.
                    List<int> songIds = new List<int>();
                    int id = reader.GetInt32(TableDefinitions.BOOKS_ID_INDEX);
                    cmd = new SQLiteCommand("SELECT SongId FROM BookSongs WHERE BookId = @bookId ORDER BY Id",
                        _conn);
                    cmd.Parameters.AddWithValue("@bookId", id);
                    SQLiteDataReader songReader = cmd.ExecuteReader();
                    while (songReader.Read())
                    {
                        songIds.Add(songReader.GetInt32(0));
                    }
                    songReader.Close();
                    Book book = new Book(id, reader.GetString(TableDefinitions.BOOKS_TITLE_INDEX), songIds, songMapping);
                    books.Add(book);
                    bookMapping[book.Id] = book;
                    if (_createDictionaries)
                        _bookLookup[book.Title] = book;
                }
                catch (Exception e)
                {
                    _lastError = e.ToString();
                }
            }
            reader.Close();
            return true;
        }

        /**
         * Read Artists from the database.
         * 
         * @param artists The list of artist objects to fill.
         * @param bookMapping The dictionary lookup for book objects.
         * @param songMapping The dictionary lookup for song objects.
         * @return If the operation completed successfully.
         */
        protected bool ReadArtists(List<Artist> artists, Dictionary<int, Book> bookMapping, Dictionary<int, Song> songMapping)
        {
            if(_createDictionaries)
                _artistLookup = new Dictionary<string, Artist>();
            SQLiteDataReader reader = null;
            SQLiteCommand cmd;
            try
            {
                // Uses bookMapping from ReadBooks and songMapping from ReadSongs, so both must
                // have run first. Each artist's book and song ids come in the order of their join
                // rows.
                cmd = new SQLiteCommand("SELECT * FROM Artists ORDER BY Name",
                    _conn);
                reader = cmd.ExecuteReader();
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
                return false;
            }
            while (reader.Read())
            {
                try
                {
                    List<int> bookIds = new List<int>();
                    List<int> songIds = new List<int>();
                    int id = reader.GetInt32(TableDefinitions.ARTISTS_ID_INDEX);
                    cmd = new SQLiteCommand("SELECT BookId FROM ArtistsBooks WHERE ArtistId = @artistId ORDER BY Id",
                        _conn);
                    cmd.Parameters.AddWithValue("@artistId", id);
                    SQLiteDataReader bookReader = cmd.ExecuteReader();
                    while (bookReader.Read())
                    {
                        bookIds.Add(bookReader.GetInt32(0));
                    }
                    bookReader.Close();
                    cmd = new SQLiteCommand("SELECT SongId FROM ArtistsSongs WHERE ArtistId = @artistId ORDER BY Id",
                        _conn);
                    cmd.Parameters.AddWithValue("@artistId", id);
                    bookReader = cmd.ExecuteReader();
                    while (bookReader.Read())
                    {
                        songIds.Add(bookReader.GetInt32(0));
                    }
                    bookReader.Close();
                    // Unlike ReadBooks, this method does not add to an id map; only the name
                    // lookup and the list record the artist.
                    Artist artist = new Artist(id, reader.GetString(TableDefinitions.ARTISTS_NAME_INDEX), bookIds, songIds, bookMapping, songMapping);
                    artists.Add(artist);
                    if(_createDictionaries)
                        _artistLookup[artist.Name] = artist;
                }
                catch (Exception e)
                {
                    _lastError = e.ToString();
                }
            }
            reader.Close();
            return true;
        }

        /**
         * Read Genres from the database.
         * 
         * @param genres The list of genre objects to fill.
         * @param songMapping The dictionary lookup for song objects.
         * @return If the operation completed successfully.
         */
        protected bool ReadGenres(List<Genre> genres, Dictionary<int, Song> songMapping)
        {
            if(_createDictionaries)
                _genreLookup = new Dictionary<string, Genre>();
            SQLiteDataReader reader = null;
            SQLiteCommand cmd;
            try
            {
                // Columns are selected by name here, so this reader does not depend on the Genres
                // column order the version-5 rebuild produces.
                cmd = new SQLiteCommand("SELECT Id,Type FROM Genres ORDER BY Type",
                    _conn);
                reader = cmd.ExecuteReader();
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
                return false;
            }
            while (reader.Read())
            {
                try
                {
                    List<int> songIds = new List<int>();
                    int id = reader.GetInt32(0);
                    cmd = new SQLiteCommand("SELECT SongId FROM GenresSongs WHERE GenreId = @genreId ORDER BY Id",
                        _conn);
                    cmd.Parameters.AddWithValue("@genreId", id);
                    SQLiteDataReader songReader = cmd.ExecuteReader();
                    while (songReader.Read())
                    {
                        songIds.Add(songReader.GetInt32(0));
                    }
                    songReader.Close();
                    String type = reader.GetString(1);
                    Genre genre = new Genre(id, type, songIds, songMapping);
                    genres.Add(genre);
                    if (_createDictionaries)
                        _genreLookup[genre.Type] = genre;
                }
                catch (Exception e)
                {
                    _lastError = e.ToString();
                }
            }
            reader.Close();
            return true;
        }

        /**
         * Read Custom Genres from the database.
         * 
         * @param customGenres The list of custom genre objects to fill.
         * @return If the operation completed successfully.
         */
        protected bool ReadCustomGenres(List<CustomGenre> customGenres)
        {
            SQLiteDataReader reader = null;
            try
            {
                // Depends on no other reader. Custom genres come back in Id order, which is the
                // order they were inserted.
                SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM CustomGenres ORDER BY Id",
                    _conn);
                reader = cmd.ExecuteReader();
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
                return false;
            }
            while (reader.Read())
            {
                try
                {
                    CustomGenre genre = new CustomGenre(reader.GetInt32(TableDefinitions.CUSTOM_GENRES_ID_INDEX),
                        reader.GetString(TableDefinitions.CUSTOM_GENRES_NAME_INDEX));
                    customGenres.Add(genre);
                }
                catch (Exception e)
                {
                    _lastError = e.ToString();
                }
            }
            reader.Close();
            return true;
        }

        /**
         * Read Recent objects from the database.
         * 
         * @param recent The list of recent objects to fill.
         * @param songMapping The dictionary lookup for song objects.
         * @return If the operation completed successfully.
         */
        protected bool ReadRecent(List<Recent> recent, Dictionary<int, Song> songMapping)
        {
            SQLiteDataReader reader = null;
            try
            {
                // No ORDER BY is given, so the list comes in whatever order SQLite returns the
                // rows.
                SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM Recent",
                    _conn);
                reader = cmd.ExecuteReader();
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
                return false;
            }
            while (reader.Read())
            {
                try
                {
                    int songId = reader.GetInt32(TableDefinitions.RECENT_SONG_INDEX);
                    Song song;
                    // Entries whose song did not load into songMapping are dropped without an
                    // error, so ReadSongs must run first or every entry is skipped.
                    if (songMapping.TryGetValue(songId, out song))
                    {
                        Recent newRecent = new Recent(reader.GetInt32(TableDefinitions.RECENT_ID_INDEX), song);
                        recent.Add(newRecent);
                    }
                }
                catch (Exception e)
                {
                    _lastError = e.ToString();
                }
            }
            reader.Close();
            return true;
        }

        /**
         * Read Setlist objects from the database.
         * 
         * @param setlists The list of setlist objects to fill.
         * @param songMapping The dictionary lookup for song objects.
         * @return If the operation completed successfully.
         */
        protected bool ReadSetlists(List<Setlist> setlists, Dictionary<int, Song> songMapping)
        {
            SQLiteDataReader reader = null;
            SQLiteCommand cmd;
            try
            {
                // Setlists are sorted by name. Each setlist's songs come in SetlistSong Id order,
                // which is the order they were linked.
                cmd = new SQLiteCommand("SELECT * FROM Setlists ORDER BY Name",
                    _conn);
                reader = cmd.ExecuteReader();
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
                return false;
            }
            while (reader.Read())
            {
                try
                {
                    List<int> songIds = new List<int>();
                    int id = reader.GetInt32(TableDefinitions.SETLIST_ID_INDEX);
                    cmd = new SQLiteCommand("SELECT SongId FROM SetlistSong WHERE SetlistId = @setlistId ORDER BY Id",
                        _conn);
                    cmd.Parameters.AddWithValue("@setlistId", id);
                    SQLiteDataReader songReader = cmd.ExecuteReader();
                    while (songReader.Read())
                    {
                        songIds.Add(songReader.GetInt32(0));
                    }
                    songReader.Close();
                    Setlist setlist = new Setlist(id, reader.GetString(TableDefinitions.SETLIST_NAME_INDEX), songIds,songMapping);
                    setlists.Add(setlist);
                    songIds.Clear();
                }
                catch (Exception e)
                {
                    _lastError = e.ToString();
                }
            }
            reader.Close();
            return true;
        }

        /**
         * Read Collection objects from the database.
         * 
         * @param collections The list of collection objects to fill.
         * @param songMapping The dictionary lookup for song objects.
         * @return If the operation completed successfully.
         */
        protected bool ReadCollections(List<Collection> collections, Dictionary<int, Song> songMapping)
        {
            SQLiteDataReader reader = null;
            SQLiteCommand cmd;
            try
            {
                // Collections work like setlists: they are sorted by name, and each one's songs
                // come in CollectionSong Id order and are resolved through songMapping.
                cmd = new SQLiteCommand("SELECT * FROM Collections ORDER BY Name",
                    _conn);
                reader = cmd.ExecuteReader();
            }
            catch (Exception e)
            {
                _lastError = e.ToString();
                return false;
            }
            while (reader.Read())
            {
                try
                {
                    List<int> songIds = new List<int>();
                    int id = reader.GetInt32(TableDefinitions.COLLECTION_ID_INDEX);
                    cmd = new SQLiteCommand("SELECT SongId FROM CollectionSong WHERE CollectionId = @collectionId ORDER BY Id",
                        _conn);
                    cmd.Parameters.AddWithValue("@collectionId", id);
                    SQLiteDataReader songReader = cmd.ExecuteReader();
                    while (songReader.Read())
                    {
                        songIds.Add(songReader.GetInt32(0));
                    }
                    songReader.Close();
                    Collection collection = new Collection(id, reader.GetString(TableDefinitions.COLLECTION_NAME_INDEX), songIds, songMapping);
                    collections.Add(collection);
                    songIds.Clear();
                }
                catch (Exception e)
                {
                    _lastError = e.ToString();
                }
            }
            reader.Close();
            return true;
        }

        /**
         * Find the Artist object from the database by name.
         * Note, _createDictionaries must be true for this
         * to work
         * 
         * @param name The artist name.
         * @return The artist object or null if there is none.
         */
        public Artist FindArtist(String name)
        {
            // With dictionaries on, the lookup must already exist, and ReadArtists is what creates
            // it; otherwise TryGetValue on the null field throws. A null name throws
            // ArgumentNullException from the dictionary.
            if (!_createDictionaries)
                return null;
            Artist artist = null;
            _artistLookup.TryGetValue(name, out artist);
            return artist;
        }

        /**
         * Find the Book object from the database by title.
         * Note, _createDictionaries must be true for this
         * to work
         * 
         * @param title The book title.
         * @return The book object or null if there is none.
         */
        public Book FindBook(String title)
        {
            // Same rules as FindArtist: ReadBooks must have created the lookup, and the match is
            // on the exact, case-sensitive title.
            if (!_createDictionaries)
                return null;
            Book book = null;
            _bookLookup.TryGetValue(title, out book);
            return book;
        }

        /**
         * Find the genre object from the database by genre.
         * Note, _createDictionaries must be true for this
         * to work
         * 
         * @param genre The genre type.
         * @return The genre object or null if there is none.
         */
        public Genre FindGenre(String genre)
        {
            // Same rules as FindArtist, with the lookup created by ReadGenres and keyed by the
            // genre's Type text.
            if (!_createDictionaries)
                return null;
            Genre genreObj = null;
            _genreLookup.TryGetValue(genre, out genreObj);
            return genreObj;
        }

        /**
         * Delete the given song from the database.
         * 
         * @param song The song to remove
         */
        public void RemoveSong(Song song)
        {
            // Finds the song's artist, book and genre by name through the lookups. With
            // dictionaries off, the first three blocks do nothing, so no join rows or parent
            // records are removed. Unlike most methods here it catches no exceptions, and a
            // failure stops it partway through.
            if (song == null) return;
            Artist artist = FindArtist(song.Artist);
            Book book = FindBook(song.Book);
            Genre genre = FindGenre(song.Genre);
            SQLiteCommand cmd;
            if (book != null)
            {
                // The in-memory list is updated before the count check, so the Books row is
                // deleted exactly when this song was the book's last.
                book.Songs.Remove(song);
                cmd = new SQLiteCommand("DELETE FROM BookSongs WHERE SongId = @songId",
                _conn);
                cmd.Parameters.AddWithValue("@songId", song.Id);
                cmd.ExecuteNonQuery();
                if (book.Songs.Count == 0)
                {
                    cmd = new SQLiteCommand("DELETE FROM Books WHERE Id = @bookId",
                        _conn);
                    cmd.Parameters.AddWithValue("@bookId", book.Id);
                    cmd.ExecuteNonQuery();
                }
                if (artist != null)
                {
                    bool exists = false;
                    // If none of the artist's songs remain in this book, the artist-book link is
                    // dropped.
                    foreach (Song artistSong in artist.Songs)
                    {
                        if (book.Songs.Contains(artistSong))
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists)
                    {
                        artist.Books.Remove(book);
                        cmd = new SQLiteCommand("DELETE FROM ArtistsBooks WHERE BookId = @bookId AND ArtistId = @artistId",
                            _conn);
                        cmd.Parameters.AddWithValue("@bookId", book.Id);
                        cmd.Parameters.AddWithValue("@artistId", artist.Id);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            // The Artists row is deleted once the artist's song list becomes empty. Its
            // ArtistsBooks rows were handled above, and only for this song's book.
            if (artist != null)
            {
                artist.Songs.Remove(song);
                cmd = new SQLiteCommand("DELETE FROM ArtistsSongs WHERE SongId = @songId",
                    _conn);
                cmd.Parameters.AddWithValue("@songId", song.Id);
                cmd.ExecuteNonQuery();
                if (artist.Songs.Count == 0)
                {
                    cmd = new SQLiteCommand("DELETE FROM Artists WHERE Id = @artistId",
                        _conn);
                    cmd.Parameters.AddWithValue("@artistId", artist.Id);
                    cmd.ExecuteNonQuery();
                }
            }
            if (genre != null)
            {
                genre.Songs.Remove(song);
                cmd = new SQLiteCommand("DELETE FROM GenresSongs WHERE SongId = @songId",
                    _conn);
                cmd.Parameters.AddWithValue("@songId", song.Id);
                cmd.ExecuteNonQuery();
                if (genre.Songs.Count == 0)
                {
                    cmd = new SQLiteCommand("DELETE FROM Genres WHERE Id = @genreId",
                        _conn);
                    cmd.Parameters.AddWithValue("@genreId", genre.Id);
                    cmd.ExecuteNonQuery();
                }
            }
            // Guitar and piano notes are deleted by chord id, and Chords rows by song id. Both
            // rely on the chords held in song.QuickChords in memory.
            List<Chord> chords = song.QuickChords;
            foreach (Chord chord in chords)
            {
                cmd = new SQLiteCommand("DELETE FROM GuitarNotes WHERE ChordId = @chordId",
                    _conn);
                cmd.Parameters.AddWithValue("@chordId", chord.Id);
                cmd.ExecuteNonQuery();
                cmd = new SQLiteCommand("DELETE FROM PianoNotes WHERE ChordId = @chordId",
                    _conn);
                cmd.Parameters.AddWithValue("@chordId", chord.Id);
                cmd.ExecuteNonQuery();
                cmd = new SQLiteCommand("DELETE FROM Chords WHERE SongId = @songId",
                    _conn);
                cmd.Parameters.AddWithValue("@songId", song.Id);
                cmd.ExecuteNonQuery();
            }
            // The child tables are cleared by song id around the Songs row. No foreign keys are
            // declared, so the order of these deletes does not matter to SQLite.
            cmd = new SQLiteCommand("DELETE FROM Metronomes WHERE SongId = @songId",
                _conn);
            cmd.Parameters.AddWithValue("@songId", song.Id);
            cmd.ExecuteNonQuery();
            cmd = new SQLiteCommand("DELETE FROM Bookmarks WHERE SongId = @songId",
                _conn);
            cmd.Parameters.AddWithValue("@songId", song.Id);
            cmd.ExecuteNonQuery();
            cmd = new SQLiteCommand("DELETE FROM Links WHERE SongId = @songId", _conn);
            cmd.Parameters.AddWithValue("@songId", song.Id);
            cmd.ExecuteNonQuery();
            cmd = new SQLiteCommand("DELETE FROM Recent WHERE Song = @songId",
                _conn);
            cmd.Parameters.AddWithValue("@songId", song.Id);
            cmd.ExecuteNonQuery();
            cmd = new SQLiteCommand("DELETE FROM Images WHERE SongId = @songId",
                _conn);
            cmd.Parameters.AddWithValue("@songId", song.Id);
            cmd.ExecuteNonQuery();
            cmd = new SQLiteCommand("DELETE FROM ZoomPerPage WHERE SongId = @songId",
                _conn);
            cmd.Parameters.AddWithValue("@songId", song.Id);
            cmd.ExecuteNonQuery();
            cmd = new SQLiteCommand("DELETE FROM Audios WHERE SongId = @songId",
                _conn);
            cmd.Parameters.AddWithValue("@songId", song.Id);
            cmd.ExecuteNonQuery();
            cmd = new SQLiteCommand("DELETE FROM ExtraData WHERE SongId = @songId",
                _conn);
            cmd.Parameters.AddWithValue("@songId", song.Id);
            cmd.ExecuteNonQuery();
            cmd = new SQLiteCommand("DELETE FROM Songs WHERE Id = @songId",
                _conn);
            cmd.Parameters.AddWithValue("@songId", song.Id);
            cmd.ExecuteNonQuery();
            // AnnotationsBase rows are deleted by song id. The detail tables have no song id, so
            // their rows are then deleted through the annotation ids held in song.Annotations.
            cmd = new SQLiteCommand("DELETE FROM AnnotationsBase WHERE SongId = @songId",
                _conn);
            cmd.Parameters.AddWithValue("@songId", song.Id);
            cmd.ExecuteNonQuery();
            foreach(AnnotationGroupList annList in song.Annotations)
                deleteGroupList(annList);
        }

        protected void deleteGroupList(AnnotationGroupList objList)
        {
            // For every annotation in every group, this deletes its path points and its draw,
            // stamp and text detail rows. Each annotation's rows sit in only some of those tables,
            // and a DELETE that matches nothing has no effect.
            foreach (List<Annotation> annList in objList.Groups)
            {
                foreach (Annotation ann in annList)
                {
                    SQLiteCommand cmd = new SQLiteCommand("DELETE FROM AnnotationPath WHERE AnnotationId = @baseId",
                        _conn);
                    cmd.Parameters.AddWithValue("@baseId", ann.Id);
                    cmd.ExecuteNonQuery();
                    cmd = new SQLiteCommand("DELETE FROM DrawAnnotations WHERE BaseId = @baseId",
                        _conn);
                    cmd.Parameters.AddWithValue("@baseId", ann.Id);
                    cmd.ExecuteNonQuery();
                    cmd = new SQLiteCommand("DELETE FROM StampAnnotations WHERE BaseId = @baseId",
                        _conn);
                    cmd.Parameters.AddWithValue("@baseId", ann.Id);
                    cmd.ExecuteNonQuery();
                    cmd = new SQLiteCommand("DELETE FROM TextAnnotations WHERE BaseId = @baseId",
                        _conn);
                    cmd.Parameters.AddWithValue("@baseId", ann.Id);
                    cmd.ExecuteNonQuery();
                }
            }
        }
	}
}
