/*
 * Defines a book as an id, a title with a cached sortable form, and an ordered list of songs. The
 * songs come either from song ids looked up in a table or from a single song. MusicLibraryEntry
 * holds one track's title, album, artist and file path, and lets each be read or written through a
 * category value instead of by property name.
 */
using System;
using System.Collections.Generic;

namespace LibraryStorage
{
    public class Book
    {
        private int _id;
        private string _title;
        private string _sortableTitle;
        private List<Song> _songs = new List<Song>();

        public Book(int id,
            string title,
            List<int> songList,
            Dictionary<int, Song> songMapping)
        {
            _id = id;
            _title = title;
            // Cached here so sorting needs no recomputation. The Title setter refreshes it
            // whenever the title changes.
            _sortableTitle = Song.GetSortableTitle(_title);

            Song s;
            // Songs keep the order of songList. An id missing from songMapping, or one whose
            // lookup throws, is skipped, so the book can hold fewer songs than there were ids.
            foreach (int index in songList)
            {
                try
                {
                    if (songMapping.TryGetValue(index, out s))
                    {
                        _songs.Add(s);
                    }
                }
                catch (Exception)
                { }
            }
        }

        public Book(int id,
            string title,
            Song song)
        {
            _id = id;
            _title = title;
            _sortableTitle = Song.GetSortableTitle(_title);

            _songs.Add(song);
        }

        public List<Song> Songs
        {
            get { return _songs; }
        }

        public string SongsAsString
        {
            get
            {
                // Builds a comma-separated list of song ids. For example, songs 4 and 9 first give
                // "4,9," and then "4,9" once the trailing comma is removed. With no songs the
                // string stays empty and is returned unchanged.
                String output = "";

                foreach (Song song in _songs)
                    output += song.Id.ToString() + ",";

                if (output.Length > 1)
                    output = output.Remove(output.Length - 1);

                return output;
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                _sortableTitle = Song.GetSortableTitle(_title);
            }
        }

        public string SortableTitle
        {
            get { return _sortableTitle; }
        }

        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }
    }

    public class MusicLibraryEntry
    {
        public string Title { get; set; }
        public string Album { get; set; }
        public string Artist { get; set; }
        public string FilePath { get; set; }

        public MusicLibraryEntry()
        {
            // basis Constructor in case all values are unknown
        }

        public MusicLibraryEntry(string title, string album, string artist, string filePath)
        {
            this.Title = title;
            this.Album = album;
            this.Artist = artist;
            this.FilePath = filePath;
        }

        public enum EntryCategory
        {
            Title,
            Album,
            Artist,
            FilePath            
        }

        /// <summary>
        /// Maps each category to its property. A value outside the four defined categories returns
        /// null.
        /// </summary>
        public string GetCategory(EntryCategory category)
        {
            switch (category)
            {
                case EntryCategory.Title:
                    return this.Title;
                case EntryCategory.Album:
                    return this.Album;
                case EntryCategory.Artist:
                    return this.Artist;
                case EntryCategory.FilePath:
                    return this.FilePath;
                default:
                    return null;
            }
        }

        /// <summary>
        /// A value outside the four categories matches no case and leaves the entry unchanged.
        /// </summary>
        public void SetCategory(EntryCategory category, string val)
        {
            switch (category)
            {
                case EntryCategory.Title:
                    this.Title = val;
                    break;
                case EntryCategory.Album:
                    this.Album = val;
                    break;
                case EntryCategory.Artist:
                    this.Artist = val;
                    break;
                case EntryCategory.FilePath:
                    this.FilePath = val;
                    break;
            }
        }
    }
}
