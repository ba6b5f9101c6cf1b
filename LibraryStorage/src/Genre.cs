using System;
using System.Collections.Generic;

namespace LibraryStorage
{
    /// <summary>
    /// This class holds the genre information.
    /// Each genre is a genre of music, and should
    /// in general match up pretty closely with a
    /// genre you might see in iTunes.
    /// Genres are attached to songs
    /// </summary>
    public class Genre
    {
        /// <summary>
        /// Filled only with songs that could be resolved, so it can be shorter than the id list
        /// passed in.
        /// </summary>
        List<Song> _songs = new List<Song>();
        int _id;
        String _type;

        public Genre(int id, String type, List<Int32> songList, Dictionary<int, Song> songMapping)
        {
            _id = id;
            _type = type;
            Song s;
            // Ids missing from songMapping are skipped without error, so the same genre built from
            // two different mappings can hold different songs.
            foreach (int sl in songList)
            {
                if (songMapping.TryGetValue(sl, out s))
                {
                    _songs.Add(s);
                }
            }
        }

        /// <summary>
        /// Starts with exactly one song; a null song is added as it stands.
        /// </summary>
        public Genre(int id, String type, Song song)
        {
            _id = id;
            _type = type;
            _songs.Add(song);
        }

        /// <summary>
        /// This should correspond exactly
        /// to the auto-incremented ids in the database
        /// starts at 0, and each new entry is sequentially
        /// one number bigger than the previous.
        /// </summary>
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// The actual genre the object represents,
        /// should be one of the general music genres.
        /// </summary>
        public String Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// Closure list of songs that this
        /// tag is responsible for
        /// </summary>
        public List<Song> Songs
        {
            get { return _songs; }
        }

        /// <summary>
        /// Converts a genre number to its display name
        /// </summary>
        public static String ConvertTypeToString(int type)
        {
            // The numbers are the stored genre codes, so reordering or renumbering these cases
            // changes the name of every saved genre. New genres belong at the end, at 40 and
            // above.
            switch (type)
            {
                case 0: return "Acapella";
                case 1: return "Acoustic";
                case 2: return "Alternative";
                case 3: return "Ambient";
                case 4: return "Anime";
                case 5: return "Ballad";
                case 6: return "Big Band";
                case 7: return "Bluegrass";
                case 8: return "Blues";
                case 9: return "Christmas";
                case 10: return "Classical";
                case 11: return "Contemporary";
                case 12: return "Country";
                case 13: return "Dance";
                case 14: return "Death Metal";
                case 15: return "Disco";
                case 16: return "Disney";
                case 17: return "Folk";
                case 18: return "Hip Hop";
                case 19: return "Instrumental";
                case 20: return "Jazz";
                case 21: return "J-Pop";
                case 22: return "J-Rock";
                case 23: return "Mambo";
                case 24: return "Metal";
                case 25: return "Musicals";
                case 26: return "Oldies";
                case 27: return "Other";
                case 28: return "Pop";
                case 29: return "Punk";
                case 30: return "Rhythm and Blues";
                case 31: return "Ragtime";
                case 32: return "Rap";
                case 33: return "Rock";
                case 34: return "Soundtrack";
                case 35: return "Techno";
                case 36: return "Video Game";
                case 37: return "Vocal";
                case 38: return "Waltz";
                case 39: return "Worship";
                // Any code outside 0 to 39, including negatives, shows as "Instrumental", the same
                // name as code 19. For example, both 19 and 57 display "Instrumental", so the code
                // cannot be recovered from the name.
                default: return "Instrumental";
            }
        }

    }
}
