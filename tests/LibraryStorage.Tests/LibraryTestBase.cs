using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using LibraryStorage;
using Xunit;

namespace LibraryStorage.Tests
{
    /// <summary>
    /// Gives each test its own library file in a temporary folder, opened the way BackupExtractor
    /// opens a library (PopulateLibraryObjects(file, true)), and a second connection to read rows.
    /// </summary>
    public abstract class LibraryTestBase : IDisposable
    {
        public const int TabletVersion = 40;

        protected readonly string _dir;
        protected readonly string _file;
        private readonly List<LibraryDataManager> _opened = new List<LibraryDataManager>();

        protected LibraryTestBase()
        {
            _dir = Path.Combine(Path.GetTempPath(), "libtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            _file = Path.Combine(_dir, "mobilesheets.db");
        }

        /// <summary>
        /// Closes any manager opened before and loads the file into a fresh one, as a restart does.
        /// </summary>
        protected LibraryDataManager Open()
        {
            foreach (LibraryDataManager old in _opened)
            {
                old.CloseDatabase();
            }
            LibraryDataManager ldm = new LibraryDataManager(TabletVersion);
            Assert.True(ldm.PopulateLibraryObjects(_file, true), ldm.LastError);
            _opened.Add(ldm);
            return ldm;
        }

        /// <summary>
        /// A one-page image song on device storage, as ManageSongWindow adds a new song.
        /// </summary>
        protected static Song AddSong(LibraryDataManager ldm, string title, string book = "Album", string artist = "Artist",
            string genre = "Rock")
        {
            Song song = ldm.AddSong(title, book, artist, 1, 0, false, new List<string> { "/in/" + title + ".png" }, genre, 0,
                new List<string>(), new List<string>(), new List<float> { 100 }, 0, 0, "", 0, "", "", "", false, false);
            Assert.True(song != null, ldm.LastError);
            return song;
        }

        /// <summary>
        /// Runs a query on its own connection; values bind to @p0, @p1, ...
        /// </summary>
        protected object Scalar(string sql, params object[] values)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + _file))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        cmd.Parameters.AddWithValue("@p" + i, values[i]);
                    }
                    return cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// The first column of every row the query returns, as text.
        /// </summary>
        protected List<string> Scalars(string sql)
        {
            List<string> values = new List<string>();
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + _file))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        values.Add(Convert.ToString(reader.GetValue(0)));
                    }
                }
            }
            return values;
        }

        protected long Count(string sql, params object[] values)
        {
            return Convert.ToInt64(Scalar(sql, values));
        }

        public void Dispose()
        {
            foreach (LibraryDataManager ldm in _opened)
            {
                ldm.CloseDatabase();
            }
            try
            {
                Directory.Delete(_dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
