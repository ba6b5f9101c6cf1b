using System;
using System.Collections.Generic;

namespace LibraryStorage
{
    /// <summary>
    /// Represents the people in the music industry that create music.
    /// Songs and books are attached to artists
    /// </summary>
    public class Artist
    {
        private int _id;
        private String _name;

        /// <summary>
        /// Both lists are created here, so Songs and Books are never null, even when nothing was
        /// attached.
        /// </summary>
        private List<Song> _songs = new List<Song>();
        private List<Book> _books = new List<Book>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id">unique identifier of the artist</param>
        /// <param name="name">The name of the artist</param>
        /// <param name="bookList">a list of the unique id's of the books that the artist has written</param>
        /// <param name="songList">a list of the unique id's of the songs that the artist has written</param>
        /// <param name="bookMapping">A mapping of the unique id's to the actual book objects (dictionary)</param>
        /// <param name="songMapping">A mapping of the unique id's to the actual song objects (dictionary)</param>
        public Artist(int id, String name, List<Int32> bookList, List<Int32> songList, 
            Dictionary<int, Book> bookMapping, Dictionary<int, Song> songMapping)
        {
            _id = id;
            _name = name;
            Book b;
            // Book ids with no entry in bookMapping are skipped. The try/catch also drops any id
            // whose lookup throws, so the artist is still built with whatever resolved.
            foreach (int bl in bookList)
            {
                try
                {
                    if (bookMapping.TryGetValue(bl, out b))
                    {
                        _books.Add(b);
                    }
                }
                catch (Exception){}
            }
            Song s;
            // Songs are resolved the same way as books; an id that cannot be found leaves no trace
            // in the result.
            foreach (int sl in songList)
            {
                try
                {
                    if (songMapping.TryGetValue(sl, out s))
                    {
                        _songs.Add(s);
                    }
                }
                catch (Exception){}
            }
        }

        /// <summary>
        /// Constructor, some under-the-hood DB stuff.
        /// </summary>
        /// <param name="id">The id of the artist</param>
        /// <param name="name">the name of the artist</param>
        /// <param name="book">A book the artist worked on</param>
        /// <param name="song">A song the artist worked on</param>
        public Artist(int id, String name, Book book, Song song)
        {
            // Used when a single book and song are known. Either may be null, and it is then
            // stored in the list as-is.
            _id = id;
            _name = name;
            _books.Add(book);
            _songs.Add(song);
        }

        /// <summary>
        /// Getter for the list of songs the
        /// artist worked on. (closure list)
        /// </summary>
        public List<Song> Songs
        {
            get { return _songs; }
        }

        /// <summary>
        /// Returns a comma separated string of all
        /// the songs ids that the artist worked on.
        /// Used for DB
        /// </summary>
        public String SongsAsString
        {
            get
            {
                // Builds the id list for storage. For example, songs with ids 3, 12 and 7 give
                // "3,12,7", and no songs give "".
                String temp = "";
                foreach (Song s in _songs)
                    temp += (s.Id.ToString() + ",");
                // Removes the trailing comma. A single one-digit id gives "5," with length 2,
                // which still passes the check.
                if (temp.Length > 1)
                    temp = temp.Remove(temp.Length - 1);
                return temp;
            }
        }

        /// <summary>
        /// The name of the aritst
        /// </summary>
        public String Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// The unique ID of the artist
        /// </summary>
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }
        
        /// <summary>
        /// The list of books the artist
        /// worked on (closure list)
        /// </summary>
        public List<Book> Books
        {
            get { return _books; }
        }

        /// <summary>
        /// Returns a comma separated list of the books the artist worked on.
        /// Used for DB
        /// </summary>
        public String BooksAsString
        {
            get
            {
                // Same format as SongsAsString. For example, books with ids 4 and 9 give "4,9".
                String temp = "";
                foreach (Book s in _books)
                    temp += (s.Id.ToString() + ",");
                if (temp.Length > 1)
                    temp = temp.Remove(temp.Length - 1);
                return temp;
            }
        }
    }
}
