using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LibraryStorage;
using Xunit;

namespace LibraryStorage.Tests
{
    /// <summary>
    /// Tests that change process-wide state (XDG_CONFIG_HOME, Settings) run one at a time.
    /// </summary>
    [CollectionDefinition("Process-wide state", DisableParallelization = true)]
    public class ProcessWideState
    {
    }

    /// <summary>
    /// With DisableParallelization on its collection, this class runs apart from all other test
    /// classes, so none of them sees the changed config folder.
    /// </summary>
    [Collection("Process-wide state")]
    public class DatabasePathTests : LibraryTestBase
    {
        // MainWindow.Initialize: the library lives at GetDatabasePath and is created on first use.
        [Fact]
        public void OpenOrCreateAtDatabasePathAndLoad()
        {
            // The config folder sits inside the test's own temporary folder, so the library
            // created below is deleted with it by Dispose.
            string config = Path.Combine(_dir, "config");
            Directory.CreateDirectory(config);
            // The old value, possibly null, is kept so that the finally block can restore it even
            // when an assertion throws; setting null removes the variable again.
            string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            try
            {
                string path = DBManager.GetDatabasePath();
                // The assertion holds only if GetDatabasePath builds on the XDG_CONFIG_HOME set
                // above, adding Cynonix/MobileSheetsCompanion/mobilesheets.db.
                Assert.Equal(Path.Combine(config, "Cynonix", "MobileSheetsCompanion", "mobilesheets.db"), path);

                LibraryDataManager ldm = new LibraryDataManager(TabletVersion);
                // No file exists at the path yet; the next assertion checks that this call created
                // it.
                Assert.True(ldm.PopulateLibraryObjects(true, false), ldm.LastError);
                Assert.True(File.Exists(path));
                Assert.Empty(ldm.Songs);
                AddSong(ldm, "Intro");
                // The tablet stamps the schema version of the library it sends.
                Assert.True(ldm.SendSQLCommand("PRAGMA user_version = 14", new string[0]));
                ldm.CloseDatabase();

                LibraryDataManager again = new LibraryDataManager(TabletVersion);
                // The second manager must see the song written through the first, and its Album
                // book must hold the very same Song object as its Songs list (Assert.Same), not an
                // equal copy.
                Assert.True(again.PopulateLibraryObjects(true, true), again.LastError);
                Assert.Equal("Intro", Assert.Single(again.Songs).Title);
                Assert.Same(again.Songs[0], Assert.Single(again.FindBook("Album").Songs));
                again.CloseDatabase();

                // A tablet before version 35 gets its old Annotations table repaired on open.
                LibraryDataManager older = new LibraryDataManager(34);
                // A version-34 manager must open a file stamped with user_version 14 and still
                // load the song.
                Assert.True(older.PopulateLibraryObjects(true, false), older.LastError);
                Assert.Equal("Intro", Assert.Single(older.Songs).Title);
                // This DELETE can succeed only if an Annotations table exists after the open for
                // this tablet version.
                Assert.True(older.SendSQLCommand("DELETE FROM Annotations", new string[0]), older.LastError);
                older.CloseDatabase();
            }
            finally
            {
                // Restored in finally, so that later code in the process sees the original config
                // location.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
            }
        }
    }

    /// <summary>
    /// These tests run outside the process-wide collection; each instance gets its own library
    /// folder from LibraryTestBase, so parallel tests share no file.
    /// </summary>
    public class SongTests : LibraryTestBase
    {
        // ManageSongWindow / BatchImportDialog: AddSong on each storage location, then a restart.
        [Fact]
        public void AddSongWritesRowsRenamesImagesAndReloads()
        {
            LibraryDataManager ldm = Open();
            // The three songs cover three storage modes, picked by the argument after the custom
            // text: 1 with a base folder, 2 with a removable root, and 0 with neither.
            Song sd = ldm.AddSong("Song: One?", "Album", "Artist", 2, 0, false, new List<string> { "/in/p1.png", "/in/p2.jpg" },
                "Rock", 1, new List<string> { "Take" }, new List<string> { "/in/take.mp3" }, new List<float> { 100, 120 }, 3, 2, "c",
                1, "/sdcard/ms", "", "", true, false);
            Song removable = ldm.AddSong("Two", "Album", "Artist", 1, 0, false, new List<string> { "/in/p.png" }, "Jazz", 0,
                new List<string>(), new List<string>(), new List<float> { 100 }, 0, 0, "", 2, "", "/mnt/usb", "", false, false);
            Song device = ldm.AddSong("Three", "Other", "Someone", 4, 0, true, new List<string> { "/in/doc.pdf" }, "Rock", 2,
                new List<string>(), new List<string>(), new List<float> { 100, 100, 100, 100 }, 0, 0, "", 0, "", "", "pw", false, false);
            Assert.True(sd != null && removable != null && device != null, ldm.LastError);

            // Mode 1 puts images in a subfolder named from the prepared title: "Song: One?"
            // becomes "Song_ One_", and p1.png becomes p1_<Id>.png, for example p1_7.png when Id
            // is 7.
            Assert.Equal(new[] { "/sdcard/ms/Song_ One_/p1_" + sd.Id + ".png", "/sdcard/ms/Song_ One_/p2_" + sd.Id + ".jpg" }, sd.Images);
            // Mode 2 puts each image straight under the removable root, with no title folder, but
            // still with _<Id> before the extension.
            Assert.Equal(new[] { "/mnt/usb/p_" + removable.Id + ".png" }, removable.Images);
            // Mode 0 keeps only the bare renamed file name, with no folder at all.
            Assert.Equal(new[] { "doc_" + device.Id + ".pdf" }, device.Images);

            // Open passes true, so lookups are on and later songs reuse the existing rows. Album,
            // Artist and Rock are shared, Other, Someone and Jazz are new, which gives two of
            // each. ArtistsBooks holds Artist–Album and Someone–Other.
            Assert.Equal(3, Count("SELECT count(DISTINCT Id) FROM Songs"));
            Assert.Equal(2, Count("SELECT count(*) FROM Books"));
            Assert.Equal(2, Count("SELECT count(*) FROM Artists"));
            Assert.Equal(2, Count("SELECT count(*) FROM Genres"));
            Assert.Equal(2, Count("SELECT count(*) FROM ArtistsBooks"));
            Assert.Equal(2, Count("SELECT count(*) FROM BookSongs WHERE BookId = (SELECT Id FROM Books WHERE Title = 'Album')"));
            Assert.Equal(2, Count("SELECT count(*) FROM ArtistsSongs WHERE ArtistId = (SELECT Id FROM Artists WHERE Name = 'Artist')"));
            Assert.Equal(2, Count("SELECT count(*) FROM GenresSongs WHERE GenreId = (SELECT Id FROM Genres WHERE Type = 'Rock')"));
            Assert.Equal(new[] { "Album", "Other" }, ldm.Books.Select(b => b.Title));
            Assert.Equal(new[] { sd, removable }, ldm.FindArtist("Artist").Songs);

            LibraryDataManager reopened = Open();
            // After the reload the songs come back in title order ("Song: One?" < "Three" <
            // "Two"), not in the order they were added.
            Assert.Equal(new[] { "Song: One?", "Three", "Two" }, reopened.Songs.Select(s => s.Title));
            // SongMapping is keyed by song Id, so the reloaded copy of each song is found without
            // relying on list order.
            Song sdBack = reopened.SongMapping[sd.Id];
            Assert.Equal(sd.Images, sdBack.Images);
            Assert.Equal(new[] { 100f, 120f }, sdBack.ZoomPerPage);
            Assert.Equal(new[] { "Take" }, sdBack.AudioTitles);
            Assert.Equal(new[] { "/in/take.mp3" }, sdBack.AudioFiles);
            // Source-type argument 1 loads back as SourceType.Tab; key 3 and difficulty 2 come
            // back as given.
            Assert.Equal(Song.SourceType.Tab, sdBack.Source);
            Assert.Equal((Song.Key)3, sdBack.SongKey);
            Assert.Equal(2, sdBack.Difficulty);
            // Shows that TableDefinitions.SONGS_DIFFICULTY_INDEX is the column number of
            // Difficulty in the created Songs table, so code reading the column by that index gets
            // the difficulty.
            Assert.Equal("Difficulty", Scalar("SELECT name FROM pragma_table_info('Songs') WHERE cid = @p0", TableDefinitions.SONGS_DIFFICULTY_INDEX));
            Assert.Equal("c", sdBack.Custom);
            Song deviceBack = reopened.SongMapping[device.Id];
            Assert.True(deviceBack.IsPdf);
            Assert.Equal(4, deviceBack.Pages);
            Assert.Equal("pw", deviceBack.Password);
            // The four-page PDF loads with four Annotations entries, as many as its pages.
            Assert.Equal(4, deviceBack.Annotations.Count);
            // Album lists its songs in Id order. Artist links only to Album, because Other belongs
            // to Someone. Rock holds the first and the third song.
            Assert.Equal(new[] { sd.Id, removable.Id }, reopened.FindBook("Album").Songs.Select(s => s.Id));
            Artist artist = reopened.FindArtist("Artist");
            Assert.Equal(new[] { "Album" }, artist.Books.Select(b => b.Title));
            Assert.Equal(new[] { sd.Id, removable.Id }, artist.Songs.Select(s => s.Id));
            Assert.Equal(new[] { sd.Id, device.Id }, reopened.FindGenre("Rock").Songs.Select(s => s.Id));
        }

        // ManageSongWindow's edit: the window works on a clone, writes rows through SendSQLCommand
        // and clones the result back into the listed song.
        [Fact]
        public void EditSongThroughSendSQLCommand()
        {
            LibraryDataManager ldm = Open();
            Song song = ldm.AddSong("Old", "Album", "Artist", 1, 0, false, new List<string> { "/in/p.png" }, "Rock", 0,
                new List<string> { "t1" }, new List<string> { "f1" }, new List<float> { 100 }, 0, 0, "", 0, "", "", "", false, false);
            // The edit works on a copy made by Clone; the listed song changes only at the Clone
            // back further down.
            Song edit = new Song();
            edit.Clone(song);
            List<string> titles = new List<string>(edit.AudioTitles) { "t2" };
            List<string> files = new List<string>(edit.AudioFiles) { "f2" };

            // Names and values pair up by position: twelve of each, so @sourceType gets 4, @key
            // gets 5 and @difficulty gets 1, which the reload checks below expect.
            Assert.True(ldm.SendSQLCommand(
                "UPDATE Songs SET Title = @title, Pages = @page, StartingPage = @startingPage, IsPdf = @isPdf, Artist = @artist, Book = @book, Genre = @genre, SourceType = @sourceType, Key = @key, Difficulty = @difficulty, Custom = @custom WHERE Id = @id",
                new[] { "@title", "@page", "@startingPage", "@isPdf", "@artist", "@book", "@genre", "@sourceType", "@key", "@difficulty", "@custom", "@id" },
                "New", 1, 0, false, "Artist", "Album", "Rock", 4, 5, 1, "x", song.Id), ldm.LastError);
            // Audio tracks are replaced as a whole: every row for the song is deleted, then one
            // row is inserted per track (t1/f1, then t2/f2) in list order.
            Assert.True(ldm.SendSQLCommand("DELETE FROM Audios WHERE SongId = @songId", new[] { "@songId" }, song.Id));
            for (int i = 0; i < files.Count; i++)
            {
                Assert.True(ldm.SendSQLCommand("INSERT INTO Audios (SongId,Title,File) VALUES (@song,@title,@file)",
                    new[] { "@song", "@title", "@file" }, song.Id, titles[i], files[i]));
            }
            // Keywords and values that do not pair up change nothing.
            Assert.False(ldm.SendSQLCommand("UPDATE Songs SET Title = @title WHERE Id = @id", new[] { "@title", "@id" }, "Wrong"));

            // The copy is set to the values written to the rows and then cloned into the listed
            // song, which keeps the shown object in step with the database.
            edit.Title = "New";
            edit.Source = Song.SourceType.LeadSheet;
            edit.AudioTitles = titles;
            edit.AudioFiles = files;
            song.Clone(edit);
            Assert.Equal(new[] { "t1", "t2" }, song.AudioTitles);
            Assert.Equal(new[] { "f1", "f2" }, song.AudioFiles);

            // A fresh manager reads everything from the file, so these values come from the rows
            // written through SendSQLCommand, not from the objects edited above.
            Song back = Assert.Single(Open().Songs);
            Assert.Equal("New", back.Title);
            Assert.False(back.IsPdf);
            Assert.Equal(Song.SourceType.LeadSheet, back.Source);
            Assert.Equal((Song.Key)5, back.SongKey);
            Assert.Equal(1, back.Difficulty);
            Assert.Equal("x", back.Custom);
            Assert.Equal(new[] { "t1", "t2" }, back.AudioTitles);
            Assert.Equal(new[] { "f1", "f2" }, back.AudioFiles);
        }

        // MainWindow's delete: the song's rows and links go, and so do an album, artist or genre
        // left without songs; a later song of the same names gets fresh rows.
        [Fact]
        public void RemoveSongDropsRelationsAndEmptiedObjects()
        {
            LibraryDataManager ldm = Open();
            // Gone is the only song of Album, Solo and Rock, while Kept uses Other, Artist and
            // Jazz, so removing Gone leaves the first three with no songs.
            Song gone = AddSong(ldm, "Gone", "Album", "Solo", "Rock");
            Song kept = AddSong(ldm, "Kept", "Other", "Artist", "Jazz");
            Setlist set = ldm.AddSetlist("Set");
            // Setlist and collection links are written both as rows and into the in-memory Songs
            // lists, so the removal has to clear both.
            Assert.True(ldm.SendSQLCommand("INSERT INTO SetlistSong (SetlistId,SongId) VALUES (@setlistId,@songId)",
                new[] { "@setlistId", "@songId" }, set.Id, gone.Id));
            set.Songs.Add(gone);
            Collection col = ldm.AddCollection("Col");
            Assert.True(ldm.SendSQLCommand("INSERT INTO CollectionSong (CollectionId,SongId) VALUES (@collectionId,@songId)",
                new[] { "@collectionId", "@songId" }, col.Id, gone.Id));
            col.Songs.Add(gone);
            int index = -1;
            // Gives Gone a Bookmarks row, so that the table loop below checks a table that had a
            // row to lose.
            Assert.NotNull(ldm.AddBookmark(gone, "Verse", 0, ref index, true));

            ldm.RemoveSong(gone);

            Assert.Equal(0, Count("SELECT count(*) FROM Songs WHERE Id = @p0", gone.Id));
            // Each relation table is checked by SongId; a row left behind would point at a song
            // that no longer exists.
            foreach (string table in new[] { "BookSongs", "ArtistsSongs", "GenresSongs", "Images", "ZoomPerPage", "Bookmarks", "SetlistSong", "CollectionSong" })
            {
                Assert.Equal(0, Count("SELECT count(*) FROM " + table + " WHERE SongId = @p0", gone.Id));
            }
            Assert.Equal(new[] { "Other" }, Scalars("SELECT Title FROM Books"));
            Assert.Equal(new[] { "Jazz" }, Scalars("SELECT Type FROM Genres"));
            Assert.Equal(new[] { "Artist" }, Scalars("SELECT Name FROM Artists"));
            Assert.Equal(new[] { "Artist" }, ldm.Artists.Select(a => a.Name));
            Assert.Null(ldm.FindArtist("Solo"));
            // Only the Artist–Other link is left, since Solo and Album both went with Gone.
            Assert.Equal(1, Count("SELECT count(*) FROM ArtistsBooks"));
            Assert.Equal(new[] { kept }, ldm.Songs);
            Assert.Equal(new[] { "Other" }, ldm.Books.Select(b => b.Title));
            Assert.Equal(new[] { "Jazz" }, ldm.Genres.Select(g => g.Type));
            Assert.Null(ldm.FindBook("Album"));
            Assert.Null(ldm.FindGenre("Rock"));
            // The setlist and collection objects the test holds must lose the song as well, not
            // only their rows.
            Assert.Empty(set.Songs);
            Assert.Empty(col.Songs);

            // Adding the same album, artist and genre names again must create fresh rows and
            // links; after a reload they hold only the new song and keep no trace of Gone.
            Song again = AddSong(ldm, "Again", "Album", "Solo", "Rock");
            LibraryDataManager reopened = Open();
            Assert.Equal(new[] { again.Id }, reopened.FindBook("Album").Songs.Select(s => s.Id));
            Assert.Equal(new[] { again.Id }, reopened.FindGenre("Rock").Songs.Select(s => s.Id));
            Artist solo = reopened.FindArtist("Solo");
            Assert.Equal(new[] { again.Id }, solo.Songs.Select(s => s.Id));
            Assert.Equal(new[] { "Album" }, solo.Books.Select(b => b.Title));
        }

        // Deleting one artist's last song in an album keeps the other artists' links to it.
        [Fact]
        public void RemoveSongKeepsOtherArtistsLinkToSharedBook()
        {
            LibraryDataManager ldm = Open();
            // Both songs share Album but have different artists, so the removal drops Solo while
            // Album still has Kept.
            Song gone = AddSong(ldm, "Gone", "Album", "Solo");
            AddSong(ldm, "Kept", "Album", "Band");
            ldm.RemoveSong(gone);
            // Band's ArtistsBooks row survives the removal, and after a reload Band still lists
            // Album among its books.
            Assert.Equal(new[] { "Band" }, Scalars("SELECT Name FROM Artists WHERE Id IN (SELECT ArtistId FROM ArtistsBooks)"));
            Assert.Equal(new[] { "Album" }, Open().FindArtist("Band").Books.Select(b => b.Title));
        }

        // DBManager's lookups are off by default: every song then gets a new book, artist and
        // genre. A song whose genre record cannot be written is taken out again.
        [Fact]
        public void AddSongWithoutLookupsAndWithAFailedRecord()
        {
            // The first Open creates the file and its tables; that manager is closed so the file
            // can be loaded with the second argument false, which turns lookups off.
            Open().CloseDatabase();
            LibraryDataManager ldm = new LibraryDataManager(TabletVersion);
            Assert.True(ldm.PopulateLibraryObjects(_file, false), ldm.LastError);
            AddSong(ldm, "One");
            AddSong(ldm, "Two");
            // With lookups off, One and Two, both under the default Album and Artist, still get a
            // Books row and an ArtistsBooks row each.
            Assert.Equal(2, Count("SELECT count(*) FROM Books"));
            Assert.Equal(2, Count("SELECT count(*) FROM ArtistsBooks"));

            // Dropping GenresSongs under the open manager makes writing the genre record fail for
            // the next song.
            Scalar("DROP TABLE GenresSongs");
            Assert.Null(ldm.AddSong("Three", "Album", "Artist", 1, 0, false, new List<string> { "/in/p.png" }, "Jazz", 0,
                new List<string>(), new List<string>(), new List<float> { 100 }, 0, 0, "", 0, "", "", "", false, false));
            // AddSong gives null, and no Songs row for Three is left behind.
            Assert.Equal(0, Count("SELECT count(*) FROM Songs WHERE Title = 'Three'"));
            ldm.CloseDatabase();
        }

        // BatchImportDialog's duplicate check reads every stored image path.
        [Fact]
        public void GetAllFilesListsEveryImageInOrder()
        {
            LibraryDataManager ldm = Open();
            Song first = ldm.AddSong("First", "Album", "Artist", 2, 0, false, new List<string> { "/in/a.png", "/in/b.png" }, "Rock", 0,
                new List<string>(), new List<string>(), new List<float> { 100, 100 }, 0, 0, "", 0, "", "", "", false, false);
            Song second = AddSong(ldm, "Second");
            // Expected order: songs in the order they were added, each song's pages in order, so
            // First's a and b come before Second's single image.
            Assert.Equal(first.Images.Concat(second.Images), ldm.GetAllFiles());
        }

        // A library written by an older tablet is upgraded on open; the version-5 step re-types
        // only old video records, never the song source types 0..6, and moves each song's audio
        // track from its Songs row to the Audios table.
        [Fact]
        public void OlderUserVersionKeepsSourceTypesAndAudio()
        {
            LibraryDataManager ldm = Open();
            // Seven songs take source types 0 to 6, one each, so any remapping by the upgrade
            // would show as a changed number.
            for (int type = 0; type <= 6; type++)
            {
                Assert.NotNull(ldm.AddSong("Song " + type, "Album", "Artist", 1, 0, false, new List<string> { "/in/p.png" }, "Rock", type,
                    new List<string>(), new List<string>(), new List<float> { 100 }, 0, 0, "", 0, "", "", "", false, false));
            }
            // The manager is closed before the schema is edited over a second connection.
            ldm.CloseDatabase();
            // A version-4 file keeps audio in Songs and has no Metronomes.Mode yet.
            Scalar("ALTER TABLE Songs ADD COLUMN AudioTitle VARCHAR(255)");
            Scalar("ALTER TABLE Songs ADD COLUMN AudioFile VARCHAR(255)");
            // Only Song 3 gets a track, key 3 and custom text; title order puts it at Songs[3]
            // after the reload.
            Scalar("UPDATE Songs SET AudioTitle = 'Take', AudioFile = '/in/take.mp3', Key = 3, Custom = 'c' WHERE Title = 'Song 3'");
            Scalar("DROP TABLE Metronomes");
            // Rebuilding the table from a list of columns that leaves out Mode is how the column
            // is removed; the check after the reload expects the upgrade to add it back.
            Scalar("CREATE TABLE Metronomes(Id INTEGER PRIMARY KEY,SongId INTEGER,Tempo INTEGER,Sig1 INTEGER,Sig2 INTEGER,Subdivision INTEGER,SoundFX INTEGER,AccentFirst INTEGER,Volume INTEGER)");
            // The next open takes the file as a version-4 library and runs the version-5 and
            // version-6 steps described in these comments.
            Scalar("PRAGMA user_version = 4");

            LibraryDataManager reopened = Open();
            Assert.Equal(1, Count("SELECT count(*) FROM pragma_table_info('Metronomes') WHERE name = 'Mode'"));
            // Both the loaded objects and the stored column still read 0 to 6 in title order.
            Assert.Equal(Enumerable.Range(0, 7), reopened.Songs.Select(s => (int)s.Source));
            Assert.Equal(Enumerable.Range(0, 7), Scalars("SELECT SourceType FROM Songs ORDER BY Title").Select(int.Parse));
            Assert.Equal(new[] { "Take" }, reopened.Songs[3].AudioTitles);
            Assert.Equal(new[] { "/in/take.mp3" }, reopened.Songs[3].AudioFiles);
            // The version-6 step renumbers the kept key for the flat/sharp system.
            Assert.Equal((Song.Key)5, reopened.Songs[3].SongKey);
            Assert.Equal("c", reopened.Songs[3].Custom);
        }

        // A version-7 library opened for a tablet before version 35: the old Annotations table
        // gets DrawMode, and Links gets Zoom although AnnotationsBase already has it.
        [Fact]
        public void OlderUserVersionAddsColumnsToTheirOwnTables()
        {
            // One Open creates a current library; its tables are then put back into a version-7
            // shape.
            Open().CloseDatabase();
            // This Annotations table has only Id, SongId and Page, with no DrawMode.
            Scalar("CREATE TABLE Annotations(Id INTEGER PRIMARY KEY,SongId INTEGER,Page INTEGER)");
            Scalar("DROP TABLE Links");
            // Links is rebuilt with eight columns, cid 0 to 7, so any column the upgrade adds gets
            // cid 8 or higher.
            Scalar("CREATE TABLE Links(Id INTEGER PRIMARY KEY,SongId INTEGER,StartPointX FLOAT,StartPointY FLOAT,EndPointX FLOAT,EndPointY FLOAT,StartPage INTEGER,EndPage INTEGER)");
            Scalar("PRAGMA user_version = 7");

            // Tablet version 34 is below 35, so the old Annotations table is the one repaired; the
            // second argument true matches the one Open uses.
            LibraryDataManager older = new LibraryDataManager(34);
            Assert.True(older.PopulateLibraryObjects(_file, true), older.LastError);
            older.CloseDatabase();
            Assert.Equal(1, Count("SELECT count(*) FROM pragma_table_info('Annotations') WHERE name = 'DrawMode'"));
            // DrawMode is added to Annotations, and not to AnnotationsBase.
            Assert.Equal(0, Count("SELECT count(*) FROM pragma_table_info('AnnotationsBase') WHERE name = 'DrawMode'"));
            // The columns after cid 7 are exactly Zoom, Version and ZoomEnd, in that order, so
            // each was added to Links once.
            Assert.Equal(new[] { "Zoom", "Version", "ZoomEnd" }, Scalars("SELECT name FROM pragma_table_info('Links') WHERE cid > 7"));
        }
    }
}
