using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LibraryStorage;
using Xunit;

namespace LibraryStorage.Tests
{
    public class ListTests : LibraryTestBase
    {
        // SetlistControl: songs appended by SendSQLCommand, a drag saved through UpdateSetlist.
        [Fact]
        public void SetlistKeepsOrderAndRepeatsAcrossReload()
        {
            LibraryDataManager ldm = Open();
            Song a = AddSong(ldm, "A");
            Song b = AddSong(ldm, "B");
            Setlist set = ldm.AddSetlist("Gig");
            Assert.NotNull(set);
            Assert.Contains(set, ldm.Setlists);
            foreach (Song song in new[] { a, b, a })
            {
                Assert.True(ldm.SendSQLCommand("INSERT INTO SetlistSong (SetlistId,SongId) VALUES (@setlistId,@songId)",
                    new[] { "@setlistId", "@songId" }, set.Id, song.Id));
                set.Songs.Add(song);
            }
            set.Songs.RemoveAt(1);
            set.Songs.Insert(2, b);
            Assert.True(ldm.UpdateSetlist(set), ldm.LastError);

            Setlist back = Assert.Single(Open().Setlists);
            Assert.Equal("Gig", back.Name);
            Assert.Equal(new[] { a.Id, a.Id, b.Id }, back.Songs.Select(s => s.Id));
        }

        // BookmarkManagerDlg's order: a bookmark goes before the first one on a later page.
        [Fact]
        public void BookmarksInsertSortedAndPersist()
        {
            LibraryDataManager ldm = Open();
            Song song = AddSong(ldm, "Song");
            int index = -1;
            Bookmark five = ldm.AddBookmark(song, "Five", 5, ref index, true);
            Bookmark two = ldm.AddBookmark(song, "Two", 2, ref index, true);
            Assert.Equal(0, index);
            Bookmark three = ldm.AddBookmark(song, "Three", 3, ref index, true);
            Assert.Equal(1, index);
            Assert.True(five != null && two != null && three != null, ldm.LastError);
            Assert.Equal(new[] { two, three, five }, song.Bookmarks);
            Assert.Equal(3, new[] { five.Id, two.Id, three.Id }.Distinct().Count());

            Song back = Assert.Single(Open().Songs);
            Assert.Equal(new[] { "Two", "Three", "Five" }, back.Bookmarks.Select(m => m.Name));
            Assert.Equal(new[] { two.Id, three.Id, five.Id }, back.Bookmarks.Select(m => m.Id));
        }

        // CustomGenresDialog / AddCustomGenreDlg: add, rename (the genre and its songs follow),
        // remove.
        [Fact]
        public void CustomGenreAddRenameRemove()
        {
            LibraryDataManager ldm = Open();
            ObservableCollection<CustomGenre> shown = new ObservableCollection<CustomGenre>();
            Assert.True(ldm.AddCustomGenre("Blues", shown), ldm.LastError);
            Assert.Equal("Blues", Assert.Single(shown).Name);
            Song song = AddSong(ldm, "Song", genre: "Blues");

            Assert.True(ldm.UpdateCustomGenre("Blues", "Delta"), ldm.LastError);
            Assert.Equal("Delta", song.Genre);
            Assert.Null(ldm.FindGenre("Blues"));
            Song next = AddSong(ldm, "Next", genre: "Delta");
            Assert.Equal(new[] { song, next }, ldm.FindGenre("Delta").Songs);

            LibraryDataManager reopened = Open();
            Assert.Equal("Delta", Assert.Single(reopened.CustomGenres).Name);
            Assert.Equal("Delta", Assert.Single(reopened.Genres).Type);
            Assert.All(reopened.Songs, s => Assert.Equal("Delta", s.Genre));
            Assert.Equal(2, reopened.FindGenre("Delta").Songs.Count);

            ObservableCollection<CustomGenre> shownAgain = new ObservableCollection<CustomGenre>(reopened.CustomGenres);
            Assert.True(reopened.removeCustomGenre("Delta", shownAgain));
            Assert.Empty(shownAgain);
            Assert.Empty(reopened.CustomGenres);
            Assert.Empty(Open().CustomGenres);
        }

        // A custom genre renamed to the name of a genre that songs already have.
        [Fact]
        public void CustomGenreRenamedToAnExistingGenre()
        {
            LibraryDataManager ldm = Open();
            AddSong(ldm, "Rock song");
            Assert.True(ldm.AddCustomGenre("Blues", new ObservableCollection<CustomGenre>()), ldm.LastError);
            Song song = AddSong(ldm, "Blues song", genre: "Blues");
            Assert.True(ldm.UpdateCustomGenre("Blues", "Rock"), ldm.LastError);
            Assert.Equal("Rock", song.Genre);
            Assert.Equal(new[] { "Rock" }, Scalars("SELECT Name FROM CustomGenres"));
        }

        // The recent list: an entry gets its row id, and moving it to the end renumbers it.
        [Fact]
        public void RecentEntriesGetIdsAndMoveToEnd()
        {
            LibraryDataManager ldm = Open();
            Recent first = new Recent(0, AddSong(ldm, "First"));
            Recent second = new Recent(0, AddSong(ldm, "Second"));
            bool dropped = false;
            Assert.True(ldm.AddRecentObjectToDB(first, ref dropped), ldm.LastError);
            Assert.True(ldm.AddRecentObjectToDB(second, ref dropped), ldm.LastError);
            Assert.True(second.Id > first.Id);
            Assert.True(ldm.PutRecentObjectAtEnd(first), ldm.LastError);
            Assert.True(first.Id > second.Id);
            Assert.False(dropped);

            Assert.Equal(new[] { "Second", "First" }, Open().Recent.Select(r => r.Song.Title));
        }
    }

    [Collection("Process-wide state")]
    public class CollectionTests : LibraryTestBase
    {
        // CollectionControl: a collection lists its songs sorted by title, with leading articles
        // ignored or counted as Settings._ignoreArticles says when the library loads.
        [Fact]
        public void CollectionReloadsSortedByArticleSetting()
        {
            LibraryDataManager ldm = Open();
            Collection col = ldm.AddCollection("Favourites");
            Assert.NotNull(col);
            Assert.Contains(col, ldm.Collections);
            foreach (string title in new[] { "Tiger", "The Zebra", "Mango" })
            {
                Song song = AddSong(ldm, title);
                Assert.True(ldm.SendSQLCommand("INSERT INTO CollectionSong (CollectionId,SongId) VALUES (@collectionId,@songId)",
                    new[] { "@collectionId", "@songId" }, col.Id, song.Id));
            }

            bool ignore = Settings._ignoreArticles;
            try
            {
                Settings._ignoreArticles = true;
                Collection back = Assert.Single(Open().Collections);
                Assert.Equal("Favourites", back.Name);
                Assert.Equal(new[] { "Mango", "Tiger", "The Zebra" }, back.Songs.Select(s => s.Title));

                Settings._ignoreArticles = false;
                Assert.Equal(new[] { "Mango", "The Zebra", "Tiger" }, Open().Collections[0].Songs.Select(s => s.Title));
            }
            finally
            {
                Settings._ignoreArticles = ignore;
            }
        }
    }
}
