/*
 * Loads a music library from an SQLite database into in-memory lists of songs, books, artists,
 * genres, recent entries, setlists, collections and custom genres, then keeps those lists in step
 * with later database writes. PopulateLibraryObjects opens the database and fills everything
 * through the inherited Read methods. The other methods issue commands on the inherited _conn and
 * build objects against _songMapping. Add and remove methods write through base-class helpers or
 * direct SQL, then patch the lists, dictionaries and name lookups. Failures are mostly caught,
 * stored in _lastError and reported by returning null or false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Text;

namespace LibraryStorage
{
    public class LibraryDataManager : DBManager
    {
        /// <summary>
        /// Each list holds one table's objects; the public properties below return these same
        /// instances, so a caller's change to a returned list changes this manager's state too.
        /// </summary>
        private List<Song> _songs = new List<Song>();
        private List<Setlist> _setlists = new List<Setlist>();
        private List<Collection> _collections = new List<Collection>();
        private List<Genre> _genres = new List<Genre>();
        private List<Artist> _artists = new List<Artist>();
        private List<Book> _books = new List<Book>();
        private List<Recent> _recent = new List<Recent>();
        private List<Link> _links = new List<Link>();
        private List<Annotation> _annotations = new List<Annotation>();
        private List<CustomGenre> _customGenres = new List<CustomGenre>();

        /// <summary>
        /// Id-keyed lookups filled while reading; _songMapping is passed to every reader after the
        /// songs so later tables can turn stored song ids into the Song objects already loaded.
        /// </summary>
        private Dictionary<int, Song> _songMapping = new Dictionary<int, Song>();
        /// <summary>
        /// Filled by ReadBooks and then handed to ReadArtists, so books must be read before
        /// artists.
        /// </summary>
        private Dictionary<int, Book> _bookMapping = new Dictionary<int, Book>();
        private Dictionary<int, Link> _linkMapping = new Dictionary<int, Link>();
        private Dictionary<int, Annotation> _annotationMapping = new Dictionary<int, Annotation>();

        public LibraryDataManager(int tabletVersion)
            : base(tabletVersion)
        {

        }

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public List<Song> Songs
        {
            get
            {
                return _songs;
            }
        }

        /// <summary>
        /// Live id-to-song dictionary, also shared with every Setlist and Collection created here.
        /// </summary>
        public Dictionary<int, Song> SongMapping
        {
            get
            {
                return _songMapping;
            }
        }

        public List<Book> Books
        {
            get
            {
                return _books;
            }
        }

        public List<Artist> Artists
        {
            get
            {
                return _artists;
            }
        }

        public List<Genre> Genres
        {
            get
            {
                return _genres;
            }
        }

        public List<Setlist> Setlists
        {
            get
            {
                return _setlists;
            }
        }

        public List<Collection> Collections
        {
            get
            {
                return _collections;
            }
        }

        public List<Recent> Recent
        {
            get
            {
                return _recent;
            }
        }

        public List<Link> Links
        {
            get
            {
                return _links;
            }
        }

        public List<Annotation> Annotations
        {
            get
            {
                return _annotations;
            }
        }

        public List<CustomGenre> CustomGenres
        {
            get
            {
                return _customGenres;
            }
        }

        /// <summary>
        /// Returns false without reading anything when the database cannot be opened. The read
        /// order matters: songs come first because every later reader needs _songMapping, and books
        /// come before artists because ReadArtists takes _bookMapping.
        /// </summary>
        public bool PopulateLibraryObjects(bool createDictionariesForLookup, bool isNook)
        {
            if (!OpenOrCreateDatabase(isNook))
            {
                return false;
            }

            // Set only after a successful open and before any Read call.
            CreateDictionaries = createDictionariesForLookup;

            //First read the songs
            ReadSongs(_songs, _songMapping, _linkMapping, _annotationMapping);

            //Read the books
            ReadBooks(_books, _bookMapping, _songMapping);

            //Read the artists
            ReadArtists(_artists, _bookMapping, _songMapping);

            //Read the genres
            ReadGenres(_genres, _songMapping);

            //Read recent
            ReadRecent(_recent, _songMapping);

            //Read the setlists
            ReadSetlists(_setlists, _songMapping);

            //Read the collections
            ReadCollections(_collections, _songMapping);

            ReadCustomGenres(_customGenres);

            return true;
        }

        /// <summary>
        /// Same loading sequence as the other overload, but the database is named by a file path
        /// instead of chosen by the isNook flag.
        /// </summary>
        public bool PopulateLibraryObjects(string file, bool createDictionariesForLookup)
        {
            //First read the song db
            if (!OpenOrCreateDatabase(file))
            {
                return false;
            }

            CreateDictionaries = createDictionariesForLookup;

            //First read the songs
            ReadSongs(_songs, _songMapping, _linkMapping, _annotationMapping);

            //Read the books
            ReadBooks(_books, _bookMapping, _songMapping);

            //Read the artists
            ReadArtists(_artists, _bookMapping, _songMapping);

            //Read the genres
            ReadGenres(_genres, _songMapping);

            //Read recent
            ReadRecent(_recent, _songMapping);

            //Read the setlists
            ReadSetlists(_setlists, _songMapping);

            //Read the collections
            ReadCollections(_collections, _songMapping);

            ReadCustomGenres(_customGenres);

            return true;
        }

        /// <summary>
        /// Inserts the song through AddSongToDB, which also returns the matching book, artist and
        /// genre objects through out parameters. On success, each of those objects is added to its
        /// list only if the list doesn't already contain it. A null result leaves every list and
        /// mapping unchanged.
        /// </summary>
        public Song AddSong(string title, string book, string artist, int pages, int startingPage, bool isPdf, List<string> images, 
                            string genre, int sourceType, List<string> audioTitles, List<string> audioFiles, List<float> zooms, int key, int difficulty,
                            string custom, int storageLocation, string SDPath, string removablePath, string password, bool createSubDir, bool isCopy)
        {
            //Set the objects when done
            Book bookObj;
            Artist artistObj;
            Genre genreObj;

            Song song = AddSongToDB(title, book, artist, pages, startingPage, isPdf, images, genre, sourceType, audioTitles, audioFiles, zooms, key, difficulty,
                                    custom, storageLocation, SDPath, removablePath, password, createSubDir, out bookObj, out artistObj, out genreObj, isCopy);

            // Only a non-null song proves the out objects were produced, so every list and mapping
            // update is kept inside this branch.
            if (song != null)
            {
                _songs.Add(song);

                //Add all objects if not already there
                if (!_artists.Contains(artistObj))
                {
                    _artists.Add(artistObj);
                }

                if (!_books.Contains(bookObj))
                {
                    _books.Add(bookObj);
                }

                if (!_genres.Contains(genreObj))
                {
                    _genres.Add(genreObj);
                }

                //Update the mapping
                _songMapping[song.Id] = song;
                // Only books get an id mapping here; artists and genres are tracked in their lists
                // alone.
                _bookMapping[bookObj.Id] = bookObj;
                
            }

							// Runs whether or not the insert produced a song.
							FlushChanges();
							
            return song;
        }

        /// <summary>
        /// Declared with new, so this version runs only when called through a LibraryDataManager
        /// reference; a call through a DBManager reference runs the base method and leaves _books
        /// without the new book.
        /// </summary>
        public new Book AddNewBook(string title, Song song)
        {
            Book bookObj = base.AddNewBook(title, song);
            if (bookObj != null)
            {
                _books.Add(bookObj);
            }

            return bookObj;
        }

        /// <summary>
        /// Hides the base method in the same way as AddNewBook; the artist is appended to _artists
        /// only when the base call returns one.
        /// </summary>
        public new Artist AddNewArtist(string artist, Book bookObj, Song song)
        {
            Artist artistObj = base.AddNewArtist(artist, bookObj, song);
            if (artistObj != null)
            {
                _artists.Add(artistObj);
            }

            return artistObj;
        }

        /// <summary>
        /// Hides the base method in the same way; a null result from the base call leaves _genres
        /// unchanged.
        /// </summary>
        public new Genre AddNewGenre(string genre, Song song)
        {
            Genre genreObj = base.AddNewGenre(genre, song);
            if (genreObj != null)
            {
                _genres.Add(genreObj);
            }

            return genreObj;
        }

        /// <summary>
        /// The owning artist, book and genre are found from the song's text fields before
        /// base.RemoveSong runs, and their Songs counts are checked only after it. Any owner left
        /// with zero songs is dropped from its list and its name lookup. The song is then taken out
        /// of every setlist and collection in memory and in the link tables.
        /// </summary>
        public void RemoveSong(Song song)
        {
            Artist artist = FindArtist(song.Artist);
            Book book = FindBook(song.Book);
            Genre genre = FindGenre(song.Genre);
            base.RemoveSong(song);
            // The database rows of an emptied book, artist or genre are gone, so are their objects.
            if (book != null && book.Songs.Count == 0) RemoveBook(book, song.Book);
            // Keyed by song.Artist, the same string used to find the artist above.
            if (artist != null && artist.Songs.Count == 0) RemoveArtist(artist, song.Artist);
            if (genre != null && genre.Songs.Count == 0) RemoveGenre(genre, song.Genre);

            // Removing from _songMapping also stops later setlists or collections built on this
            // shared dictionary from resolving this id.
            _songs.Remove(song);
            _songMapping.Remove(song.Id);

            //Remove from setlists
            foreach (Setlist set in _setlists)
            {                
                // List.Remove drops only the first match, so the loop repeats until none is left.
                // For example, a setlist holding the song at positions 1 and 4 needs two passes.
                if (set.Songs.Contains(song))
                {
                    while(set.Songs.Remove(song)){}

                    // The DELETE filters only by SongId, so the first matching setlist clears this
                    // song's rows for every setlist; later matches rerun it and delete nothing
                    // more.
                    SQLiteCommand deleteRelationship = new SQLiteCommand("DELETE FROM SetlistSong WHERE SongId = @songId", _conn);
                    deleteRelationship.Parameters.AddWithValue("@songId", song.Id);
                    deleteRelationship.ExecuteNonQuery();
                }
            }

            //Remove from collections
            foreach (Collection col in _collections)
            {
                if (col.Songs.Contains(song))
                {
                    while(col.Songs.Remove(song)){}

                    // As with setlists, this removes the song's rows for all collections at once.
                    SQLiteCommand deleteRelationship = new SQLiteCommand("DELETE FROM CollectionSong WHERE SongId = @songId", _conn);
                    deleteRelationship.Parameters.AddWithValue("@songId", song.Id);
                    deleteRelationship.ExecuteNonQuery();
                }
            }

						// Flushes after both the base removal and the link-table deletes.
						FlushChanges();
					
        }

        /// <summary>
        /// Touches memory only: the genre leaves _genres, and genreStr must equal the key under
        /// which the inherited _genreLookup stored it.
        /// </summary>
        public void RemoveGenre(Genre genre, string genreStr)
        {
            _genres.Remove(genre);
            _genreLookup.Remove(genreStr);
        }

        /// <summary>
        /// Memory only; bookTitle must be the key used in _bookLookup.
        /// </summary>
        public void RemoveBook(Book book, string bookTitle)
        {
            _books.Remove(book);
            _bookLookup.Remove(bookTitle);
        }

        /// <summary>
        /// Memory only; artistName must be the key used in _artistLookup.
        /// </summary>
        public void RemoveArtist(Artist artist, string artistName)
        {
            _artists.Remove(artist);
            _artistLookup.Remove(artistName);
        }

        /// <summary>
        /// Inserts a named row, then takes the new row's id to be the largest Id in Setlists. The
        /// setlist starts empty and resolves its song ids through the shared _songMapping. Returns
        /// null, with the exception text in _lastError, on any failure.
        /// </summary>
        public Setlist AddSetlist(string name)
        {
            Setlist set = null;

            try
            {
                //First try to insert into the database
                SQLiteCommand addSet = new SQLiteCommand("INSERT INTO Setlists (Name) VALUES (@setlist)", _conn);
                addSet.Parameters.AddWithValue("@setlist", name);
                addSet.ExecuteNonQuery();

                ///Get the last id
                SQLiteCommand query = new SQLiteCommand("SELECT max(Id) FROM Setlists", _conn);
                SQLiteDataReader result = query.ExecuteReader();
                // If parsing or reading throws, the catch returns null, but the row may already
                // be inserted.
                result.Read();
                // The value is parsed from its text form, so a NULL max, as from an empty table,
                // throws and ends in the catch.
                int id = Int32.Parse(result.GetValue(0).ToString());

                //Create the object
                set = new Setlist(id, name, new List<int>(), _songMapping);
                _setlists.Add(set);

                //Cleanup
                result.Close();

							// Reached only when every step above succeeded, so a failed add is not
							// flushed here.
							FlushChanges();
						
            }
            catch (Exception ex)
            {
                // Callers must read _lastError for the cause, since null is the only signal.
                _lastError = ex.ToString();
                return null;
            }

            return set;
        }

        /// <summary>
        /// Works like AddSetlist for the Collections table: insert, take max(Id), build an empty
        /// collection on _songMapping, then flush. Returns null on failure.
        /// </summary>
        public Collection AddCollection(string name)
        {
            Collection col = null;

            try
            {
                //First try to insert into the database
                SQLiteCommand addSet = new SQLiteCommand("INSERT INTO Collections (Name) VALUES (@collection)", _conn);
                addSet.Parameters.AddWithValue("@collection", name);
                addSet.ExecuteNonQuery();

                ///Get the last id
                SQLiteCommand query = new SQLiteCommand("SELECT max(Id) FROM Collections", _conn);
                SQLiteDataReader result = query.ExecuteReader();
                result.Read();
                int id = Int32.Parse(result.GetValue(0).ToString());

                //Create the object
                col = new Collection(id, name, new List<int>(), _songMapping);
                _collections.Add(col);

                //Cleanup
                result.Close();

							FlushChanges();
						
            }
            catch (Exception ex)
            {
                _lastError = ex.ToString();
                return null;
            }

            return col;
        }

        /// <summary>
        /// Inserts the row, takes max(Id) as its id, and attaches the bookmark to song.Bookmarks.
        /// With sort, it goes before the first bookmark whose page is strictly greater, and index
        /// is set to that position. Otherwise, or when no such bookmark exists, it is appended and
        /// index keeps the caller's value. For example, with pages 2, 5 and 9, page 6 or page 5
        /// lands at index 2, while page 12 is appended.
        /// </summary>
        public Bookmark AddBookmark(Song song, string name, int pageNum, ref int index, bool sort)
        {
            try
            {
                //First try to insert into the database
                SQLiteCommand addSet = new SQLiteCommand("INSERT INTO Bookmarks (SongId,Name,PageNum) VALUES (@songId,@name,@pageNum)", _conn);
                addSet.Parameters.AddWithValue("@songId", song.Id);
                addSet.Parameters.AddWithValue("@name", name);                
                addSet.Parameters.AddWithValue("@pageNum", pageNum);
                addSet.ExecuteNonQuery();

                ///Get the last id
                SQLiteCommand query = new SQLiteCommand("SELECT max(Id) FROM Bookmarks", _conn);
                SQLiteDataReader result = query.ExecuteReader();
                result.Read();
                // The reader is closed before the bookmark is built; it stays open only if this
                // parse or the read throws.
                int id = Int32.Parse(result.GetValue(0).ToString());

                //Cleanup
                result.Close();

                //Create the bookmark object and add it to the sorted list
                Bookmark bookmark = new Bookmark(id,name,pageNum, song);
                // Correct placement needs song.Bookmarks to be already ordered by page; this step
                // only finds a slot and does not sort the list.
                if (sort)
                {
                    for (int i = 0; i < song.Bookmarks.Count; i++)
                    {
                        if (song.Bookmarks[i].PageNum > bookmark.PageNum)
                        {
                            song.Bookmarks.Insert(i, bookmark);
                            index = i;
                            return bookmark;
                        }
                    }
                }

                // Unlike the other add methods, this one does not call FlushChanges.
                song.Bookmarks.Add(bookmark);
                return bookmark;
            }
            catch (Exception ex)
            {
                _lastError = ex.ToString();
                return null;
            }
        }

        /// <summary>
        /// The new custom genre is added both to _customGenres and to the caller's
        /// ObservableCollection, which raises CollectionChanged for that collection's observers.
        /// Returns false, with _lastError set, if any step throws.
        /// </summary>
        public bool AddCustomGenre(string name, ObservableCollection<CustomGenre> ownerList)
        {
            try
            {
                //First try to insert into the database
                SQLiteCommand addGenre = new SQLiteCommand("INSERT INTO CustomGenres (Name) VALUES (@name)", _conn);
                addGenre.Parameters.AddWithValue("@name", name);
                addGenre.ExecuteNonQuery();

                ///Get the last id
                SQLiteCommand query = new SQLiteCommand("SELECT max(Id) FROM CustomGenres", _conn);
                SQLiteDataReader result = query.ExecuteReader();
                result.Read();
                int id = Int32.Parse(result.GetValue(0).ToString());
                result.Close();

                //Add to the active list
                CustomGenre genre = new CustomGenre(id, name);
                _customGenres.Add(genre);
                // A failure after the insert still returns false, even though the row may already
                // be stored.
                ownerList.Add(genre);

							FlushChanges();
						
            }
            catch (Exception ex)
            {
                _lastError = ex.ToString();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes only the first custom genre whose name matches exactly, using case-sensitive
        /// string equality. When no name matches, nothing is deleted and the method still flushes
        /// and returns true. An exception returns false without setting _lastError.
        /// </summary>
        public bool removeCustomGenre(string name, ObservableCollection<CustomGenre> ownerList)
        {
            try
            {
                CustomGenre genre = null;
                foreach (CustomGenre gen in _customGenres)
                {
                    if (gen.Name.Equals(name))
                    {
                        //Remove it from the database
                        SQLiteCommand removeIt = new SQLiteCommand("DELETE FROM CustomGenres WHERE Id = @id", _conn);
                        removeIt.Parameters.AddWithValue("@id", gen.Id);
                        removeIt.ExecuteNonQuery();
                        genre = gen;
                        break;
                    }
                }

                // genre stays null when no name matched, so both lists are left alone.
                if (genre != null)
                {
                    _customGenres.Remove(genre);
                    ownerList.Remove(genre);
                }

							FlushChanges();
						
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rewrites the setlist's link rows from its in-memory order: it deletes every row for the
        /// id, then inserts one row per entry in setlist.Songs. A song listed twice gets two rows,
        /// and an empty setlist ends with none.
        /// </summary>
        public bool UpdateSetlist(Setlist setlist)
        {
            bool retVal = false;
            try
            {
                //First remove all the records for the setlist
                SQLiteCommand deleteRecords = new SQLiteCommand("DELETE FROM SetlistSong WHERE SetlistId = @id", _conn);
                deleteRecords.Parameters.AddWithValue("@id", setlist.Id);
                deleteRecords.ExecuteNonQuery();

                //Now insert the records
                SQLiteCommand reAddRecords = new SQLiteCommand("INSERT INTO SetlistSong (SetlistId,SongId) VALUES (@setlistId,@songId)", _conn);

                foreach (Song song in setlist.Songs)
                {
                    // The one command object is reused for every insert, so its parameters are
                    // cleared before each song's values are bound.
                    reAddRecords.Parameters.Clear();
                    reAddRecords.Parameters.AddWithValue("@setlistId", setlist.Id);
                    reAddRecords.Parameters.AddWithValue("@songId", song.Id);
                    reAddRecords.ExecuteNonQuery();
                }

							FlushChanges();
							
                retVal = true;
            }
            catch(Exception ex)
            {
                _lastError = ex.ToString();
            }

            return retVal;
        }

        /// <summary>
        /// Same delete-then-reinsert rewrite as UpdateSetlist, applied to CollectionSong.
        /// </summary>
        public bool UpdateCollection(Collection collection)
        {
            bool retVal = false;
            try
            {
                //First remove all the records for the collection
                SQLiteCommand deleteRecords = new SQLiteCommand("DELETE FROM CollectionSong WHERE CollectionId = @id", _conn);
                deleteRecords.Parameters.AddWithValue("@id", collection.Id);
                deleteRecords.ExecuteNonQuery();

                //Now insert the records
                SQLiteCommand reAddRecords = new SQLiteCommand("INSERT INTO CollectionSong (CollectionId,SongId) VALUES (@collectionId,@songId)", _conn);

                foreach (Song song in collection.Songs)
                {
                    reAddRecords.Parameters.Clear();
                    reAddRecords.Parameters.AddWithValue("@collectionId", collection.Id);
                    reAddRecords.Parameters.AddWithValue("@songId", song.Id);
                    reAddRecords.ExecuteNonQuery();
                }

							FlushChanges();
							
                retVal = true;

            }
            catch(Exception ex)
            {
                _lastError = ex.ToString();
            }

            return retVal;
			}

			/// <summary>
			/// Renames a custom genre and cascades the rename, in this order: the song rows of the
			/// matching genre, then the genre row and object, then the custom genre. Identical
			/// names return true with no writes. The method returns false when no custom genre has
			/// oldName or when an exception occurs. For example, renaming Jazz to Swing changes
			/// each Jazz song's Genre, the Jazz genre's Type and its _genreLookup key.
			/// </summary>
			public bool UpdateCustomGenre(string oldName, string newName)
        {
            if (oldName.Equals(newName))
            {
                return true;
            }

            //Update all Songs that are referenced
            //Then update Genre
            //Finally update CustomGenre
            try
            {
                foreach (CustomGenre cust in _customGenres)
                {
                    if (cust.Name.Equals(oldName))
                    {
                        //Found our custom, now check for updating a genre
                        foreach (Genre gen in _genres)
                        {
                            // Only the first genre whose Type equals oldName is changed; if none
                            // matches, only the custom genre is renamed.
                            if (gen.Type.Equals(oldName))
                            {
                                //Update all songs
                                foreach (Song song in gen.Songs)
                                {
                                    // The in-memory song is changed before its row, so a failing
                                    // UPDATE leaves the object already renamed.
                                    song.Genre = newName;
                                    SQLiteCommand updateSong = new SQLiteCommand("UPDATE Songs SET Genre = @genre WHERE Id = @id", _conn);
                                    updateSong.Parameters.AddWithValue("@genre", newName);
                                    updateSong.Parameters.AddWithValue("@id", song.Id);
                                    updateSong.ExecuteNonQuery();
                                }

                                //Update genre in database
                                //Update text field in object so we aren't reloading the world
                                SQLiteCommand updateGenre = new SQLiteCommand("UPDATE Genres SET Type = @genre WHERE Id = @id", _conn);
                                updateGenre.Parameters.AddWithValue("@genre", newName);
                                updateGenre.Parameters.AddWithValue("@id", gen.Id);
                                updateGenre.ExecuteNonQuery();
                                gen.Type = newName;

                                //Update our Genre lookup
                                _genreLookup.Remove(oldName);
                                _genreLookup[newName] = gen;

                                break;
                            }
                        }

                        cust.Name = newName;
                        SQLiteCommand updateCustom = new SQLiteCommand("UPDATE CustomGenres SET Name = @name WHERE Id = @id", _conn);
                        updateCustom.Parameters.AddWithValue("@name", newName);
                        updateCustom.Parameters.AddWithValue("@id", cust.Id);
                        updateCustom.ExecuteNonQuery();

							FlushChanges();
							
                        return true;
                    }
                }
            }
            catch(Exception ex)
            {
                _lastError = ex.ToString();
            }

            return false;
        }

        /// <summary>
        /// Returns every Image value from the Images table in Id order, or null if the query itself
        /// fails. A row whose value cannot be read as a string is skipped, with its error left in
        /// _lastError, and the remaining rows are still collected.
        /// </summary>
        public List<string> GetAllFiles()
        {
            List<string> files = new List<string>();
            SQLiteDataReader reader = null;
            SQLiteCommand select;

            try
            {
                select = new SQLiteCommand("SELECT Image FROM Images ORDER BY Id", _conn);
                reader = select.ExecuteReader();
            }
            catch (Exception ex)
            {
                _lastError = ex.ToString();
                return null;
            }

            string pathToImg;

            while (reader.Read())
            {
                //Next get the image
                try
                {
                    pathToImg = reader.GetString(0);
                    files.Add(pathToImg);
                }

                catch (Exception ex)
                {
                    _lastError = ex.ToString();
                }
            }

            // Reached after all rows are read, because per-row failures are caught inside the
            // loop.
            reader.Close();

            return files;
        }
    }
}
